/*
 * Turns three-candle gaps found on an added higher-timeframe minute series into entry setups on
 * the primary minute chart, then simulates each resulting signal to a stop, target, time or
 * end-of-day exit, drawing it, alerting on it and appending finished trades to a CSV ledger.
 * Updates on added series only refresh cached bar values and queue gap candidates; all decisions
 * run on primary-bar updates, which drain that queue into setups, trigger entries when price
 * reaches a gap's entry level, and step open signals bar by bar. Swing structure, strong and weak
 * levels, liquidity pools, supply and demand zones and day and week levels are tracked alongside,
 * for drawing and for the optional level-before-target filter. Each primary bar zeroes the public
 * signal series first, so a hosting strategy sees entry, stop and target only on the bar a signal
 * fires.
 */
#region Using declarations
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
#endregion

// ============================================================================
//  GALDALIN HTF 1.03
//
//  Higher-timeframe gap entries, split out of GALDALIN SLM 1.33:
//
//    * ScanHtf              - higher-timeframe FVG detection
//    * AddSetup(htfTouch)   - the tag-then-close (or first-touch) entry into the gap
//    * HtfMaxAtr            - size guard: max gap = HtfMaxAtr chart ATRs
//
//  Signals, frames, alerts and a forward-test ledger. No orders.
// ============================================================================
namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// GALDALIN HTF 1.03 - higher-timeframe gap entries. Signals, frames, alerts and
	/// a forward-test ledger; no order placement.
	/// </summary>
	public class PFXHTF : Indicator
	{
		public const string Version   = "1.03";
		public const string EngineRef = "GALDALIN SLM 1.33";
		/// <summary>
		/// Written into the SigEngine and Sig2Engine slots next to every published signal, so a
		/// host reading several engines can tell which one owns a slot.
		/// </summary>
		public const int    EngineId  = 1;

		/// <summary>
		/// Cap on setups armed with htf false; AddSetup floors it at 1 and drops the oldest such
		/// setup beyond it.
		/// </summary>
		const int MaxSetups = 1;

		/// <summary>
		/// ZonesKeep is how many bars right of the current bar a gap frame extends; breakers are
		/// capped at TradedKeep and expire FlippedKeep bars after breaking; at most SdMax
		/// supply/demand zones are held, and the oldest is removed first.
		/// </summary>
		const int ZonesKeep = 8, TradedKeep = 20, SdMax = 20, FlippedKeep = 60;
		/// <summary>
		/// LvlStale is the age in bars after which a live signal's entry, stop and target lines are
		/// removed while the trade keeps resolving; PrevStrongMax caps each previous-strong list;
		/// ShelfMax caps the shelves drawn per bar.
		/// </summary>
		const int LvlStale = 60, PrevStrongMax = 12, ShelfMax = 30;
		/// <summary>
		/// SdLegBack is the supply/demand look-back when no opposite swing exists yet; SafeBack is
		/// how far left of the current bar any drawing anchor may sit (see SafeBar).
		/// </summary>
		const int SdLegBack = 10, SafeBack = 3000;

		// --------------------------------------------------------------- state
		ATR   atr;
		/// <summary>
		/// EMAs on the three panel bias series and on the gate series; CacheCompleted compares each
		/// completed close with its EMA to set that series' bias.
		/// </summary>
		EMA   emaB1, emaB2, emaB3, emaGate;

		/// <summary>
		/// +1 after the last swing-high break, -1 after the last swing-low break, 0 before any
		/// break; it decides whether a break is labelled ChoCH or BOS.
		/// </summary>
		int    trendDir;
		/// <summary>
		/// shBroken and slBroken let a swing level break only once; a new pivot of the same side
		/// clears them.
		/// </summary>
		bool   shBroken, slBroken, eqDrawn;
		int    sdSeq;
		bool   got830;
		/// <summary>
		/// sigSeq numbers signals from 1 and feeds their drawing tags, alert ids and the ledger
		/// SignalId; the skip counters are shown on the panel.
		/// </summary>
		int    sigSeq, structSeq, liveDir, liveStage, skipMinR, skipStruct, skipHtfCap;
		/// <summary>
		/// Sequence for HTF frame tags, GALDALIN_H1, GALDALIN_H2 and so on.
		/// </summary>
		int htfSeq;
		ATR   htfAtr;
		/// <summary>
		/// +1 when the unbroken last swing high is the leg's forming extreme in an uptrend, -1 for
		/// the mirrored downtrend case, 0 otherwise.
		/// </summary>
		int    weakDir;

		// published levels - one series per slot (entry/stop/target/bos). This
		// engine is HTF-only, so its own signal's slot is the one an execution
		// strategy can read as HTF and act on.
		Series<double> sigDirS, sigEntryS, sigStopS, sigTargetS, liveStageS, liveFlatS;
		Series<double> sig2DirS, sig2EntryS, sig2StopS, sig2TargetS;
		/// <summary>
		/// The second slot (Sig2*) receives a second signal fired on the same bar; SigCount counts
		/// every signal of the bar, including ones that get no slot.
		/// </summary>
		Series<double> sigCountS, sigBosS, sig2BosS, sigIdS, sig2IdS, sigEngS, sig2EngS;
		/// <summary>
		/// The Need* flags only shape the startup message printed at DataLoaded; Configure adds all
		/// eight series regardless of them.
		/// </summary>
		bool NeedDayWeek { get { return UseStructFilter; } }
		bool NeedBias { get { return ShowPanel && ShowBias; } }
		bool NeedGate { get { return UseBiasGate; } }
		bool NeedM1 { get { return SameBar == GaldalinHtfSameBar.M1; } }
		/// <summary>
		/// Last primary bar processed and its time; both are set before the warm-up guard, so they
		/// advance on every primary bar.
		/// </summary>
		[Browsable(false), XmlIgnore]
		public int LastCalculatedBar { get; private set; }
		[Browsable(false), XmlIgnore]
		public DateTime LastCalculatedTime { get; private set; }
		/// <summary>
		/// Host-set filters hidden from the property grid; each one zeroes the computed risk, which
		/// drops the setup without a signal.
		/// </summary>
		[Browsable(false), XmlIgnore] public bool RequireFreshGap
		{ get; set; }
		[Browsable(false), XmlIgnore] public int MaxRiskTicks { get; set; }	// 0 = off
		[Browsable(false), XmlIgnore] public double MaxRiskAtr { get; set; }	// 0 = off
		/// <summary>
		/// Entries wait for this: the gate series needs at least max(200, BiasGateEma) bars and the
		/// day and week series at least one cached bar. With a 60-minute gate and EMA 50 that is
		/// 200 hourly bars of history.
		/// </summary>
		[Browsable(false), XmlIgnore] public bool CommonDataReady {
			get {
				return completed.ContainsKey(S_GATE) && completed[S_GATE].Ready
					&& completed.ContainsKey(S_DAY) && completed.ContainsKey(S_WEEK);
			}
		}

		/// <summary>
		/// Caches a series only when its completed-bar event fires.
		/// </summary>
		void CacheCompleted(int series)
		{
			// Skips calls that arrive before the series has its first bar.
			if (CurrentBars[series] < 0) return;
			// Only the gate and the three bias series have an EMA; day, week, M1 and HTF get null
			// and therefore a bias of 0.
			EMA e = series==S_GATE?emaGate:series==S_B1?emaB1:series==S_B2?emaB2:series==S_B3?emaB3:null;
			int p = series==S_GATE?BiasGateEma:BiasEma;
			// Bias is +1 when the close is above the EMA and -1 otherwise (an equal close counts
			// as -1), and 0 until the series has p bars. Ready needs max(200, p) bars, so with p =
			// 50 it turns true at series bar 199.
			completed[series] = new CompletedBar
			{ High = Highs[series][0], Low = Lows[series][0],
			  Bias = e != null && CurrentBars[series] >= p - 1 ? (Closes[series][0] > e[0] ? 1 : -1) : 0,
			  Ready = CurrentBars[series] >= Math.Max(200, p) - 1 };
		}

		/// <summary>No close beyond the entry level over the last barsAgo bars:
		/// the touch was the first reach of the level since the setup armed.</summary>
		bool FreshGap(int barsAgo, int direction, double level)
		{
			// Checks the closes after the arm bar up to and including the current one; armed 3
			// bars ago means Close[2], Close[1] and Close[0]. For a long, any close below the
			// level fails.
			for (int i = barsAgo - 1; i >= 0; i--)
				if (direction == 1 ? Close[i] < level : Close[i] > level) return false;
			return true;
		}

		// ====================================================================
		//  lifecycle
		// ====================================================================
		protected override void OnStateChange()
		{
			if (State == State.SetDefaults) {
				Description = "GALDALIN HTF " + Version + " - higher-timeframe gap signals (engine split from GALDALIN SLM 1.33). Signals, frames, alerts, forward-test ledger. No orders.";
				Name = "GALDALIN HTF";
				Calculate = Calculate.OnBarClose;
				IsOverlay = true; DisplayInDataBox = false; DrawOnPricePanel = true;
				PaintPriceMarkers = false; IsSuspendedWhileInactive = false;
				// Bars are read far back (drawing anchors up to SafeBack bars, SdWasTested from a
				// zone's origin), so the look-back is unbounded.
				MaximumBarsLookBack = MaximumBarsLookBack.Infinite;

				SwingLen = 10; UseClose = true;
				HtfTf = 15; HtfMinAtr = 0.65; HtfMaxAtr = 3.0; AtrLen = 14;
				MaxHtfSignals = 1; SetupExpiry = 40;
				HtfRetracePct = 60; HtfEntryMode = GaldalinHtfEntry.ConfirmationClose;
				UseBiasGate = false; BiasGateTf = 60; BiasGateEma = 50;
				TpRunR = 1.1; MinRTicks = 20;
				UseStructFilter = false;
				RunBE = false;
				RiskPct = 1.0; AccountSize = 0;
				SameBar = GaldalinHtfSameBar.Stop; TimeExit = false; TimeExitBars = 60;
				UseFlat = false; FlatHourNy = 15; FlatMinuteNy = 55;
				UseSession = false; SessionTz = GaldalinHtfSessTz.NewYork; SessionStart = 8; SessionEnd = 17;
				ShowHtfFrames = true; HtfMax = 6; HtfKeep = GaldalinHtfKeep.Newer;
				ShowHtfMid = true; HtfMaxAge = 300;

				ShowShelves = true; ShelfMinCnt = 2;
				SweepEqTol = 0.15; SweepMaxAge = 200;
				ShowSd = true; SdStrong = true; SdMinGapAtr = 0.7;
				SdBroken = GaldalinHtfSdBroken.KeepAsBreaker;
				ShowKeyLvls = true; ShowPD = true; ShowPW = true; ShowMid = true; ShowNyO = false;
				ShowEq = true; ShowStruct = true; StructKeep = 2; ShowStrong = true;
				ShowPrevStrong = true; ShowWeak = true;
				DeclutterPct = 75; HideOverlap = true;

				ShowLevels = true; KeepLevels = true; LvlBars = 30; LvlStagger = 4;
				SignalKeep = 8;
				ShadeRisk = true; ShowOutcome = true;
				TxtSize = GaldalinHtfTextSize.Normal;
				TagFix = GaldalinHtfTagFix.On; TagGap = 0.65;

				ShowPanel = true; ShowBias = true;
				BiasTf1 = 15; BiasTf2 = 60; BiasTf3 = 240; BiasEma = 50;
				PanelPos = GaldalinHtfPanelPos.BottomRight;

				AlertOn = true; AlertSound = "Alert1.wav"; AlertRearmSec = 10;
				TelegramOn = false; TelegramBotToken = ""; TelegramChatId = "";

				CBull     = Hex("#6FA8DC");	// pastel blue  = up / bull
				CBear     = Hex("#E8E2D5");	// off-white    = down / bear
				CBearZone = Hex("#7B8B9A");	// slate: supply, bearish zone fill
				CStruct   = Hex("#9AA0A6");	// structure, levels, panel text
				CStopLvl  = Hex("#A89684");	// stop level - off-white family
				CTitle    = Hex("#6D8CCD");	// panel title - blue family
				CTarget   = Hex("#7FBF8F");	// target / reward

				LedgerOn = true; LedgerStart = new DateTime(2026, 9, 8);
				LedgerName = "test1"; LedgerHistorical = false;
			}
			else if (State == State.Configure) {
				// Session, M1 and window arithmetic all work in minutes, so any other primary bar
				// type stops the indicator here.
				if (BarsPeriod.BarsPeriodType != BarsPeriodType.Minute)
					throw new InvalidOperationException("GALDALIN requires minute bars.");
				// The added series are numbered in this fixed order, S_DAY = 1 through S_HTF = 8.
				// The gate and HTF periods are floored at the chart period, so an HtfTf of 3 on a
				// 5-minute chart becomes a 5-minute series.
				int seriesIndex = 0;
				AddDataSeries(BarsPeriodType.Day, 1);    S_DAY  = ++seriesIndex;  // prev Day (PDH/PDL)
				AddDataSeries(BarsPeriodType.Week, 1);   S_WEEK = ++seriesIndex;  // prev Week (PWH/PWL)
				AddDataSeries(BarsPeriodType.Minute, BiasTf1); S_B1 = ++seriesIndex; // bias panel
				AddDataSeries(BarsPeriodType.Minute, BiasTf2); S_B2 = ++seriesIndex;
				AddDataSeries(BarsPeriodType.Minute, BiasTf3); S_B3 = ++seriesIndex;
				AddDataSeries(BarsPeriodType.Minute, Math.Max(BiasGateTf, BarsPeriod.Value)); S_GATE = ++seriesIndex;
				// The minute series is added whatever SameBar is set to; it is read only by
				// M1First.
				AddDataSeries(BarsPeriodType.Minute, 1); S_M1 = ++seriesIndex; // M1 stop-first audit only
				AddDataSeries(BarsPeriodType.Minute, Math.Max(HtfTf, BarsPeriod.Value));  S_HTF = ++seriesIndex;
			}
			else if (State == State.DataLoaded) {
				// Indicators and output series are built here because the added series only exist
				// once data is loaded.
				atr = ATR(AtrLen);
				sigDirS = new Series<double>(this); sigEntryS = new Series<double>(this); sigStopS = new Series<double>(this); sigTargetS = new Series<double>(this);
				sig2DirS = new Series<double>(this); sig2EntryS = new Series<double>(this); sig2StopS = new Series<double>(this); sig2TargetS = new Series<double>(this);
				sigCountS = new Series<double>(this); sigBosS = new Series<double>(this); sig2BosS = new Series<double>(this);
				sigIdS = new Series<double>(this); sig2IdS = new Series<double>(this); sigEngS = new Series<double>(this); sig2EngS = new Series<double>(this);
				liveStageS = new Series<double>(this); liveFlatS = new Series<double>(this);
				if (S_B1 >= 0) {
					emaB1 = EMA(BarsArray[S_B1], BiasEma); emaB2 = EMA(BarsArray[S_B2], BiasEma); emaB3 = EMA(BarsArray[S_B3], BiasEma);
				}
				if (S_GATE >= 0) emaGate = EMA(BarsArray[S_GATE], BiasGateEma);
				if (S_HTF >= 0) htfAtr = ATR(BarsArray[S_HTF], AtrLen);
				// Nine means the primary series plus the eight added in Configure; any other count
				// means the S_* indices no longer point at the intended timeframes.
				if (BarsArray.Length != 9)
					Print("GALDALIN HTF: ⚠ expected 9 data series, got " + BarsArray.Length + " - reads will point at the wrong timeframe. The host's AddDataSeries conditions no longer match the indicator's.");
				else Print("GALDALIN HTF " + Version + ": 8 added series" + (NeedDayWeek?" day+week":"") + (NeedBias?" bias3":"") + (NeedGate?" gate":"") + (NeedM1?" M1":"") + " htf");
				// Windows time zone ids; FindSystemTimeZoneById throws if a zone is not installed,
				// which stops the indicator at load.
				nyTz = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
				ukTz = TimeZoneInfo.FindSystemTimeZoneById("GMT Standard Time");
				// Maps the text size setting to font points: Tiny 8, Small 10, Normal 12, Large
				// 14, ExtraLarge 16; the small font is two points less, never below 7.
				int fs = TxtSize == GaldalinHtfTextSize.Tiny? 8 : TxtSize == GaldalinHtfTextSize.Small? 10
				       : TxtSize == GaldalinHtfTextSize.Normal? 12 : TxtSize == GaldalinHtfTextSize.Large? 14 : 16;
				fontMain  = new NinjaTrader.Gui.Tools.SimpleFont("Consolas", fs);
				fontSmall = new NinjaTrader.Gui.Tools.SimpleFont("Consolas", Math.Max(7, fs - 2));

				// The ledger file is named after the instrument, the cleaned ledger name, the
				// chart minutes and auditRunId. Because auditRunId is a new Guid for each
				// instance, each run writes its own file.
				string dir = Path.Combine(NinjaTrader.Core.Globals.UserDataDir, "GALDALIN");
				// A failure here is ignored; LedgerOpen later prints the file error and retries on
				// the next flush.
				try { Directory.CreateDirectory(dir); } catch { }
				ledgerPath = Path.Combine(dir, "HTF_" + Instrument.MasterInstrument.Name + "_"
					+ Safe(LedgerName) + "_" + BarsPeriod.Value + "m_" + auditRunId + ".csv");
			}
		}

		/// <summary>
		/// Parses a colour string into a frozen brush, so it can be shared across the drawing
		/// objects.
		/// </summary>
		static System.Windows.Media.Brush Hex(string h)
		{
			var b = new System.Windows.Media.SolidColorBrush(
				(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(h));
			b.Freeze(); return b;
		}
		/// <summary>
		/// Converts a 0-100 transparency into an alpha byte: 45 gives round(255 * 55 / 100) = 140.
		/// A brush that is not a solid colour is returned unchanged.
		/// </summary>
		static System.Windows.Media.Brush Fade(System.Windows.Media.Brush b, int pineTransp)
		{
			var s = b as System.Windows.Media.SolidColorBrush;
			if (s == null) return b;
			var n = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(
				(byte)Math.Round(255.0 * (100 - pineTransp) / 100.0), s.Color.R, s.Color.G, s.Color.B));
			n.Freeze(); return n;
		}
		/// <summary>
		/// Replaces every character that is invalid in file names with an underscore.
		/// </summary>
		static string Safe(string s) { foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_'); return s; }
		string Px(double v) { return Instrument.MasterInstrument.FormatPrice(Instrument.MasterInstrument.RoundToTickSize(v), true); }
		/// <summary>
		/// Draw calls take bars-ago offsets, so absolute bar indices are converted here; a future
		/// index such as CurrentBar + 3 becomes -3 and draws into the right margin.
		/// </summary>
		int Ago(int bar) { return CurrentBar - bar; }
		/// <summary>
		/// Clamps a left anchor to at most SafeBack bars back: at CurrentBar 5000 an anchor at bar
		/// 1000 becomes 2000.
		/// </summary>
		int SafeBar(int b) { return Math.Max(b, CurrentBar - SafeBack); }   // Pine clamp
		double Tick { get { return Instrument.MasterInstrument.TickSize; } }
		bool Rt { get { return State == State.Realtime; } }
		/// <summary>
		/// These draw wrappers clamp only the left or text anchor; right anchors are always at or
		/// after the current bar in this code.
		/// </summary>
		void DrawRect(string tag,int leftBar,double top,int rightBar,double bot,System.Windows.Media.Brush border,System.Windows.Media.Brush fill,int fillOpacity){Draw.Rectangle(this,tag,false,Ago(SafeBar(leftBar)),top,Ago(rightBar),bot,border,fill,fillOpacity);}
		void DrawLn(string tag,int leftBar,double y1,int rightBar,double y2,System.Windows.Media.Brush b,DashStyleHelper st,int w){Draw.Line(this,tag,false,Ago(SafeBar(leftBar)),y1,Ago(rightBar),y2,b,st,w);}
		void DrawTxt(string tag,string txt,int bar,double y,System.Windows.Media.Brush b,NinjaTrader.Gui.Tools.SimpleFont f,System.Windows.TextAlignment al){Draw.Text(this,tag,false,txt,Ago(SafeBar(bar)),y,0,b,f,al,System.Windows.Media.Brushes.Transparent,System.Windows.Media.Brushes.Transparent,0);}
		void Kill(string tag) { RemoveDrawObject(tag); }
		/// <summary>
		/// A zone owns three tags: the base rectangle, its "m" midline and its "t" label.
		/// </summary>
		void KillZone(string tag) { Kill(tag); Kill(tag + "m"); Kill(tag + "t"); }
		/// <summary>
		/// A demand zone is contacted when the low reaches its top; a supply zone when the high
		/// reaches its bottom.
		/// </summary>
		static bool ZoneContact(int direction, double top, double bot, double low, double high)
		{ return direction == 1 ? low <= top : high >= bot; }
		/// <summary>
		/// Walks from the bar after the zone's origin to now; a contact counts as a test only after
		/// some bar has first been fully away from the zone (entirely above a demand top or below a
		/// supply bottom).
		/// </summary>
		bool SdWasTested(int origin, int direction, double top, double bot)
		{
			bool away = false;
			for (int j = CurrentBar - origin - 1; j >= 0; j--) {
				if (away && ZoneContact(direction, top, bot, Low[j], High[j])) return true;
				if (direction == 1 ? Low[j] > top : High[j] < bot) away = true;
			}
			return false;
		}
		string SrcTxt(Sig g) { return g.Htf ? "   HTF " + HtfTf + "m" : ""; }
		/// <summary>
		/// Distance in whole ticks: 2.5 points at a 0.25 tick gives "10t".
		/// </summary>
		string TickTxt(double a, double b) { return ((int)Math.Round(Math.Abs(a - b) / Tick)) + "t"; }
		/// <summary>
		/// 1.1 gives "+1.1R" and -1 gives "-1.0R"; the format keeps at least one decimal and at
		/// most two.
		/// </summary>
		static string Signed(double v) { return (v >= 0 ? "+" : "") + v.ToString("0.0#") + "R"; }
		static string OutcomeWord(string o)
		{
			return o == "TP" ? "target" : o == "SL" ? "stop" : o == "BE" ? "break-even" : o == "TIME" ? "time exit" : o == "EOD" ? "end of day" : o;
		}

		/// <summary>
		/// Strict pivot: the bar n bars ago must be higher than every other bar in the 2n+1 window,
		/// so an equal high on either side rejects it; the pivot is confirmed n bars after it
		/// forms.
		/// </summary>
		bool PivotHighAt(int n) {
			if (CurrentBar < 2*n) return false;
			double c = High[n];
			for (int i = 0; i <= 2*n; i++) if (i != n && High[i] >= c) return false;
			return true;
		}
		bool PivotLowAt(int n) {
			if (CurrentBar < 2*n) return false;
			double c = Low[n];
			for (int i = 0; i <= 2*n; i++) if (i != n && Low[i] <= c) return false;
			return true;
		}
		/// <summary>
		/// Reads the last completed bar cached for an added series, so on the day series this is
		/// the previous day's high; NaN until a bar is cached.
		/// </summary>
		double SeriesPrevHigh(int s) { return completed.ContainsKey(s) ? completed[s].High : double.NaN; }
		double SeriesPrevLow(int s) { return completed.ContainsKey(s) ? completed[s].Low : double.NaN; }
		/// <summary>
		/// Returns the bias cached by CacheCompleted; 0 until the series has a completed bar.
		/// </summary>
		int Bias(int s, EMA e, int period)
		{ return completed.ContainsKey(s) ? completed[s].Bias : 0; }
		/// <summary>
		/// Bar times are in the platform's time zone; a time that falls in that zone's skipped or
		/// repeated hour cannot be mapped uniquely, so it throws instead of picking one.
		/// </summary>
		static DateTime ToZone(DateTime t, TimeZoneInfo tz) {
			var source = NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo;
			t = DateTime.SpecifyKind(t, DateTimeKind.Unspecified);
			if (source.IsInvalidTime(t) || source.IsAmbiguousTime(t))
				throw new InvalidOperationException("GALDALIN ambiguous/invalid source timestamp; use UTC platform timezone for DST-overlap history: " + t.ToString("o"));
			return TimeZoneInfo.ConvertTime(t, source, tz);
		}
		/// <summary>
		/// Uses the bar's opening hour. Equal start and end hours mean the whole day counts. With
		/// start 22 and end 6 the window wraps midnight, so hours 22-23 and 0-5 are in session.
		/// </summary>
		bool InSession() {
			if (!UseSession) return true;
			if (SessionStart == SessionEnd) return true;
			// Time[0] is the bar's close, so subtracting the period gives the open; a
			// 10:00-stamped 5-minute bar counts as hour 9 when it opens at 9:55.
			DateTime t = Time[0].AddMinutes(-BarsPeriod.Value);
			int h;
			try {
				switch (SessionTz) {
					case GaldalinHtfSessTz.Utc:       h = ToZone(t, TimeZoneInfo.Utc).Hour; break;
					case GaldalinHtfSessTz.London:    h = ToZone(t, ukTz).Hour; break;
					case GaldalinHtfSessTz.NewYork:   h = ToZone(t, nyTz).Hour; break;
					default:                     h = t.Hour; break;
				}
			} catch (Exception e) { throw new InvalidOperationException("GALDALIN session timezone conversion failed", e); }
			return SessionStart < SessionEnd ? (h >= SessionStart && h < SessionEnd) : (h >= SessionStart || h < SessionEnd);
		}

		/// <summary>
		/// Counts the same-bar decisions that fell back to the stop, including the case where one
		/// minute bar touched both levels.
		/// </summary>
		int dM1Uncertain;   // same-bar calls the M1 pass could not settle
		/// <summary>
		/// Which of stop and target a bar touching both hits first: -1 stop, 1 target.
		/// Called only when one primary bar reaches both stop and target. The fixed Stop and Target
		/// settings never look at data. The M1 setting falls back to the stop whenever the minute
		/// bars cannot settle it, and approx carries the reason into the ledger's Approx column.
		/// </summary>
		int SameBarFirst(int dir, double sl, double tp, out string approx)
		{
			approx = "";
			if (SameBar == GaldalinHtfSameBar.Stop) { approx = "assumed-stop"; return -1; }
			if (SameBar == GaldalinHtfSameBar.Target) { approx = "assumed-target"; return 1; }
			string why;
			// An empty reason means the minute bars showed which level came first; any other
			// reason falls through to the assumed stop below.
			int m1 = M1First(dir, sl, tp, out why);
			if (why == "") return m1;			// resolved by the 1-minute data
			// The 1-minute bars could not settle it, so the stop is assumed and
			// the ledger row says so.
			dM1Uncertain++;
			approx = "M1-" + why;
			// The "one-minute" case already returns -1 with a reason set, so it is counted as
			// uncertain too; an unresolved 0 becomes -1.
			return m1 == 0 ? -1 : m1;
		}

		/// <summary>
		/// Gathers the minute bars that make up the current primary bar and hands them to
		/// M1Chronology, which decides which level they touched first.
		/// </summary>
		int M1First(int dir, double sl, double tp, out string why)
		{
			why = "none";
			if (S_M1 < 0 || CurrentBar < 1) return 0;
			if (CurrentBars[S_M1] < 0) return 0;
			// Minute(1) indexing and the bar-window arithmetic below
			// are only sound for a Minute primary of two minutes or more.
			if (BarsPeriod.BarsPeriodType != BarsPeriodType.Minute
				|| BarsPeriod.Value < 2)
			{ why = "unsupported-primary"; return 0; }
			DateTime close0 = Time[0], open0 = close0.AddMinutes(-BarsPeriod.Value);
			// The window starts at the later of the previous primary close and this bar's open, so
			// a session gap before the bar does not widen it.
			DateTime prev = Time[1] > open0 ? Time[1] : open0;
			// Window length in minutes; for a normal 5-minute bar this is 5.
			int gap = (int)Math.Round((close0 - prev).TotalMinutes);
			Bars m1b = BarsArray[S_M1];
			int cur = CurrentBars[S_M1], last = m1b.Count - 1;
			// The minute series' current index can trail the primary bar's close, so it steps
			// forward through minute bars already loaded, up to close0, allowing a few steps
			// beyond the window.
			for (int step = 0; step < gap + 2 && cur + 1 <= last && m1b.GetTime(cur + 1) <= close0; step++) cur++;
			var ts = new List<DateTime>(); var hs = new List<double>(); var ls = new List<double>();
			// Walks back from the newest minute bar, skipping any after close0 and stopping at the
			// window start, and inserts at the front so the lists come out oldest first.
			for (int k = cur, kept = 0; k >= 0 && kept < gap + 4; k--, kept++) {
				DateTime t = m1b.GetTime(k);
				if (t > close0) continue;
				if (t <= prev) break;
				ts.Insert(0, t); hs.Insert(0, m1b.GetHigh(k)); ls.Insert(0, m1b.GetLow(k));
			}
			return M1Chronology(prev, close0, ts, hs, ls, dir, sl, tp, out why);
		}
		/// <summary>
		/// With from 10:00 and to 10:05 it expects minute bars stamped exactly 10:01 through 10:05
		/// and returns on the first one touching a level: -1 for the stop, 1 for the target, 0 with
		/// a reason when it cannot tell.
		/// </summary>
		static int M1Chronology(DateTime from, DateTime to,
			IList<DateTime> t, IList<double> h, IList<double> l,
			int dir, double sl, double tp, out string why)
		{
			why = "";
			int gap = (int)Math.Round((to - from).TotalMinutes);
			// A window that is not a whole number of minutes cannot be matched minute by minute.
			if (gap < 1 || from.AddMinutes(gap) != to) { why = "unaligned-bar"; return 0; }
			if (t == null || t.Count == 0) { why = "none"; return 0; }
			for (int k = 1; k < t.Count; k++) {
				if (t[k] == t[k-1]) { why = "duplicate"; return 0; }
				if (t[k] < t[k-1]) { why = "disorder"; return 0; }
			}
			for (int k = 0; k < t.Count; k++) {
				// Each bar must sit exactly k + 1 minutes after the start; a hole in the sequence
				// makes the order unknowable.
				if (t[k] != from.AddMinutes(k + 1)) {
					why = (k == 0) ? "missing-first" : "gap"; return 0;
				}
				bool stop = dir == 1 ? l[k] <= sl : h[k] >= sl;
				bool tgt = dir == 1 ? h[k] >= tp : l[k] <= tp;
				// Both levels inside one minute bar cannot be ordered either, so the stop is taken
				// and the reason names it.
				if (stop && tgt) { why = "one-minute"; return -1; }
				if (stop) return -1;
				if (tgt) return 1;
			}
			// Running out of bars before the last expected minute reports missing-last; a complete
			// window with no touch reports no-touch.
			why = t.Count < gap ? "missing-last" : "no-touch"; return 0;
		}

		/// <summary>returns true the bar the trade finishes</summary>
		bool StepSig(Sig g, int bar, double o, double h, double l, double c, bool flatNow)
		{
			// Never steps the entry bar itself, so a trade can first finish on the bar after its
			// signal.
			if (g.Done || bar <= g.Bar) return false;
			double rng = Math.Abs(g.Entry - g.Sl);

			// An exit scheduled on the previous bar fills at this bar's open. Long entry 100, stop
			// 98, open 99 gives R = (99 - 100) / 2 = -0.5.
			if (g.PendExit != 0) {
				g.Outcome = g.PendExit == 1 ? "TIME" : "EOD";
				g.ExitPx = o;
				g.R = rng > 0 ? (g.Dir == 1 ? o - g.Entry : g.Entry - o) / rng : 0;
				g.Done = true; g.DoneBar = bar; return true;
			}
			// MFE and MAE are in R of the original stop distance; long entry 100, stop 98, high
			// 103 gives MFE 1.5.
			if (rng > 0) {
				double fav = g.Dir == 1 ? h - g.Entry : g.Entry - l;
				double adv = g.Dir == 1 ? g.Entry - l : h - g.Entry;
				if (fav / rng > g.MfeR) g.MfeR = fav / rng;
				if (adv / rng > g.MaeR) g.MaeR = adv / rng;
			}
			// After breakeven is armed the stop sits at entry, but R is still measured against the
			// original stop distance.
			double sl0 = RunBE && g.Stage >= 1 ? g.Entry : g.Sl;
			bool hitStop = g.Dir == 1 ? l <= sl0 : h >= sl0;
			bool hitTgt  = g.Dir == 1 ? h >= g.Tp : l <= g.Tp;
			// When one bar spans both levels only one can stand; SameBarFirst picks which one, and
			// its reason is stored in Approx for the ledger.
			if (hitStop && hitTgt) { string ap; if (SameBarFirst(g.Dir, sl0, g.Tp, out ap) > 0) hitStop = false; else hitTgt = false; g.Approx = ap; }

			// Exits fill exactly at the level: long entry 100, stop 98, target 102.2 hit gives R
			// 1.1. If nothing is hit, a flat window or TimeExitBars elapsed sets PendExit so the
			// exit fills at the next bar's open; entry bar 100 with 60 bars sets it at bar 161 and
			// fills at 162.
			if (hitTgt || hitStop) {
				double ep = hitTgt ? g.Tp : sl0;
				// A stop within one tick of entry is recorded as break-even rather than a loss.
				g.Outcome = hitTgt ? "TP" : Math.Abs(sl0 - g.Entry) < Tick ? "BE" : "SL";
				g.ExitPx = ep;
				g.R = rng > 0 ? (g.Dir == 1 ? ep - g.Entry : g.Entry - ep) / rng : 0;
				g.Done = true; g.DoneBar = bar; return true;
			}
			// flat rules take precedence over the time exit
			if (flatNow) g.PendExit = 2;
			else if (TimeExit && bar - (g.Bar + 1) >= TimeExitBars) g.PendExit = 1;
			return false;
		}

		/// <summary>Moves the stop to entry once price closes beyond the structure level.</summary>
		bool ArmBe(Sig g, int bar, double c)
		{
			// Runs on a signal once it is past its entry bar; the stage it sets is read by StepSig
			// on the following bars.
			if (g.Done || bar <= g.Bar) return false;
			// Needs a Bos level, which comes from the setup's push extreme; a close beyond it
			// moves the stop to entry once and never back.
			if (RunBE && g.Stage < 1 && !double.IsNaN(g.Bos))
				if (g.Dir == 1 ? c > g.Bos : c < g.Bos) { g.Stage = 1; return true; }
			return false;
		}

		// ------------------------------------------------------ higher timeframe
		void ScanHtf()
		{
			// Runs on HTF bar updates only and queues candidates; the primary series turns them
			// into frames and setups on its next bar.
			if (S_HTF < 0 || htfAtr == null) return;
			// Waits for enough HTF bars for both the two-bar look-back and the ATR.
			if (CurrentBars[S_HTF] < Math.Max(3, AtrLen + 2)) return;
			double a = htfAtr[0];
			// When the HTF ATR is unusable the minimum gap falls back to 0.05% of the close.
			double minSz = !double.IsNaN(a) && a > 0 ? a * HtfMinAtr
			               : Closes[S_HTF][0] * 0.0005;
			double ch = Highs[S_HTF][0], cl = Lows[S_HTF][0];
			double oh = Highs[S_HTF][2], ol = Lows[S_HTF][2];
			// Three-candle gap: high two bars ago 100 and current low 102 with ATR 2 and HtfMinAtr
			// 0.65 gives a minimum of 1.3, so the 2-point gap queues a bull candidate with Top 102
			// and Bot 100.
			if (cl > oh && cl - oh > minSz) htfQueue.Add(new HtfCand { Top = cl, Bot = oh, Dir = 1 });
			else if (ch < ol && ol - ch > minSz) htfQueue.Add(new HtfCand { Top = ol, Bot = ch, Dir = -1 });
			// Keeps the 32 newest candidates; this only trims when the primary series has not
			// drained the queue.
			if (htfQueue.Count > 32) htfQueue.RemoveAt(0);
		}
		/// <summary>
		/// Places a frame's left edge two HTF bars back in chart bars: a 15-minute HTF on a
		/// 5-minute chart gives 2 * 15 / 5 = 6 bars.
		/// </summary>
		int HtfLeftBar()
		{
			int ms = Math.Max(1, BarsPeriod.Value);
			return Math.Max(0, CurrentBar - 2 * Math.Max(HtfTf, ms) / ms);
		}
		/// <summary>
		/// Bull frames use the up colour and bear frames the bearish-zone colour, with the midline
		/// and label faded from it.
		/// </summary>
		void DrawHtfZone(HtfZone h, int right)
		{
			System.Windows.Media.Brush fc = h.Dir == 1 ? CBull : CBearZone;
			double mid = (h.Top + h.Bot) / 2;
			DrawRect(h.Tag, h.Left, h.Top, right, h.Bot, Fade(fc, 45), fc, 0);
			if (ShowHtfMid) DrawLn(h.Tag + "m", h.Left, mid, right, mid, Fade(fc, 45), DashStyleHelper.Solid, 1);
			DrawTxt(h.Tag + "t", HtfTf + "m FVG", right, mid, Fade(fc, 40), fontSmall, System.Windows.TextAlignment.Left);
		}
		void KillHtf(HtfZone h) { Kill(h.Tag); Kill(h.Tag + "m"); Kill(h.Tag + "t"); }
		/// <summary>
		/// Newer removes every overlapping older frame; Larger removes an older one only when the
		/// new frame is taller and otherwise rejects the new one; Both keeps everything.
		/// </summary>
		bool HtfOverlapAllows(HtfZone nz)
		{
			if (HtfKeep == GaldalinHtfKeep.Both) return true;
			for (int i = htfZones.Count - 1; i >= 0; i--) {
				HtfZone ex = htfZones[i];
				if (OvFrac(nz.Top, nz.Bot, ex.Top, ex.Bot) <= 0) continue;
				if (HtfKeep == GaldalinHtfKeep.Newer || nz.Top - nz.Bot > ex.Top - ex.Bot) { KillHtf(ex); htfZones.RemoveAt(i); continue; }
				return false;
			}
			return true;
		}
		/// <summary>
		/// Overlap as a share of the smaller range: 100-110 against 105-120 gives 5 / min(10, 15) =
		/// 0.5; touching or separate ranges give 0.
		/// </summary>
		static double OvFrac(double aT, double aB, double bT, double bB)
		{
			double ix = Math.Min(aT, bT) - Math.Max(aB, bB), d = Math.Min(aT - aB, bT - bB);
			return ix > 0 && d > 0 ? ix / d : 0.0;
		}

		// ====================================================================
		//  process
		// ====================================================================
		protected override void OnBarUpdate()
		{
			// Added series only cache their completed bar, and the HTF series also scans for gaps;
			// everything else runs on the primary series.
			if (BarsInProgress != 0) { CacheCompleted(BarsInProgress); if (BarsInProgress == S_HTF) ScanHtf(); return; }
			LastCalculatedBar = CurrentBar;
			LastCalculatedTime = Time[0];
			// Published slots are zeroed every primary bar, so a host sees a signal's levels only
			// on the bar it fires.
			sigDirS[0] = 0; sigEntryS[0] = 0; sigStopS[0] = 0; sigTargetS[0] = 0;
			sig2DirS[0] = 0; sig2EntryS[0] = 0; sig2StopS[0] = 0; sig2TargetS[0] = 0;
			sigCountS[0] = 0; sigBosS[0] = 0; sig2BosS[0] = 0; sigIdS[0] = 0; sig2IdS[0] = 0;
			sigEngS[0] = 0; sig2EngS[0] = 0;
			// Carries last bar's stage before the warm-up guard so the series is never left unset.
			liveStageS[0] = liveStage; liveFlatS[0] = 0;	// always carry, even before the guard below
			// Warm-up needs both pivot windows and the ATR: SwingLen 10 and AtrLen 14 give max(23,
			// 17) = 23 bars.
			if (CurrentBar < Math.Max(2 * SwingLen + 3, AtrLen + 3)) return;
			double a = atr[0];
			if (double.IsNaN(a) || a <= 0) return;

			// ---- flat deadline
			DateTime tNy = ToZone(Time[0], nyTz);
			// Open time of the bar in New York, used for the day and week anchors and the 08:30
			// test.
			DateTime tOpen = ToZone(Time[0].AddMinutes(-BarsPeriod.Value), nyTz);
			int openMin = tOpen.Hour * 60 + tOpen.Minute;
			int flatMin = FlatHourNy * 60 + FlatMinuteNy;
			// The latest deadline not after now: with 15:55 and a 10:00 bar it is yesterday's
			// 15:55.
			DateTime deadline = tNy.Date.AddMinutes(flatMin);
			if (deadline > tNy) deadline = deadline.AddDays(-1);
			// Fires on crossing the deadline: previous < deadline <= this.
			bool eodCross = previousFlatTime != DateTime.MinValue
				&& previousFlatTime < deadline && tNy >= deadline;
			// Inside the flat window from the deadline to midnight New York, or on the crossing
			// bar; with a 00:00 deadline only the crossing counts.
			bool inFlatWindow = UseFlat && (eodCross
				|| (flatMin != 0 && tNy >= tNy.Date.AddMinutes(flatMin)));
			// The crossing fires once: previous 15:50 and current 16:00 straddle a 15:55 deadline.
			// The first bar never fires, because there is no previous time yet.
			bool flatFire = UseFlat && eodCross;
			// Stored after the comparison so the next bar tests the interval from this bar to
			// itself.
			previousFlatTime = tNy;
			bool sessOk = InSession();

			// ---- structure
			bool pivHi = PivotHighAt(SwingLen), pivLo = PivotLowAt(SwingLen);
			// A pivot is confirmed SwingLen bars after it forms, so its bar index is CurrentBar -
			// SwingLen.
			if (pivHi) { prevSH = lastSH; lastSH = High[SwingLen]; lastSHbar = CurrentBar - SwingLen; shBroken = false; }
			if (pivLo) { prevSL = lastSL; lastSL = Low[SwingLen]; lastSLbar = CurrentBar - SwingLen; slBroken = false; }
			int gateBias = Bias(S_GATE, emaGate, BiasGateEma);

			// With UseClose a break needs a close beyond the swing; otherwise a wick is enough.
			double upBreakPx = UseClose ? Close[0] : High[0], dnBreakPx = UseClose ? Close[0] : Low[0];
			bool rawUp = !double.IsNaN(lastSH) && upBreakPx > lastSH && !shBroken;
			bool rawDn = !double.IsNaN(lastSL) && dnBreakPx < lastSL && !slBroken;
			// A break against the current or unset trend is a ChoCH; one in the trend's direction
			// is a BOS.
			bool chochUp = rawUp && !(trendDir > 0), chochDn = rawDn && !(trendDir < 0);
			bool bosUp = rawUp && trendDir > 0, bosDn = rawDn && trendDir < 0;
			// Breaking the swing high turns the last swing low into the strong low; mintedLoBar
			// stops the same swing low from being minted twice.
			if (rawUp) { shBroken = true; trendDir = 1;
				if (!double.IsNaN(lastSL) && lastSLbar != mintedLoBar) {
					strongLo = lastSL; strongLoBar = lastSLbar; mintedLoBar = lastSLbar;
					// Marked plus when the new strong low is below the previous swing low.
					bool plus = !double.IsNaN(prevSL) && lastSL < prevSL;
					arLo.Add(new PrevStrong { Px = lastSL, Bar = lastSLbar, Plus = plus, Tag = "GALDALIN_PS" + (++structSeq) });
					while (arLo.Count > PrevStrongMax) arLo.RemoveAt(0);
				}
			}
			if (rawDn) { slBroken = true; trendDir = -1;
				if (!double.IsNaN(lastSH) && lastSHbar != mintedHiBar) {
					strongHi = lastSH; strongHiBar = lastSHbar; mintedHiBar = lastSHbar;
					bool plus = !double.IsNaN(prevSH) && lastSH > prevSH;
					arHi.Add(new PrevStrong { Px = lastSH, Bar = lastSHbar, Plus = plus, Tag = "GALDALIN_PS" + (++structSeq) });
					while (arHi.Count > PrevStrongMax) arHi.RemoveAt(0);
				}
			}
			// A close through a strong level clears it.
			if (!double.IsNaN(strongLo) && Close[0] < strongLo) { strongLo = double.NaN; strongLoBar = -1; }
			if (!double.IsNaN(strongHi) && Close[0] > strongHi) { strongHi = double.NaN; strongHiBar = -1; }
			// Previous strong levels are dropped once a close goes through them.
			PrunePrev(arLo, true); PrunePrev(arHi, false);

			// weak level = the extreme the current leg is still forming
			weakDir = (trendDir == 1 && !shBroken && !double.IsNaN(lastSH)) ? 1
			        : (trendDir == -1 && !slBroken && !double.IsNaN(lastSL)) ? -1 : 0;
			// The weak level is the unbroken swing at the end of the leg; it is a candidate in
			// LevelBetween and one end of the EQ midpoint.
			weakPx = weakDir == 1 ? lastSH : weakDir == -1 ? lastSL : double.NaN;

			// ---- higher-timeframe candidates
			while (htfQueue.Count > 0) {
				// Drains the candidates queued by ScanHtf in arrival order, one frame and one
				// setup each.
				HtfCand h = htfQueue[0]; htfQueue.RemoveAt(0);
				// The same left bar anchors the frame and sets the setup's GapBar, which the grade
				// uses below.
				int left = HtfLeftBar();
				if (ShowHtfFrames) {
					var z = new HtfZone { Top = h.Top, Bot = h.Bot, Dir = h.Dir, Born = CurrentBar, Left = left,
					                      Tag = "GALDALIN_H" + (++htfSeq) };
					// Frames are drawn only when the overlap rule allows; beyond HtfMax the oldest
					// frames are removed.
					if (HtfOverlapAllows(z)) { htfZones.Add(z); DrawHtfZone(z, CurrentBar + ZonesKeep); while (htfZones.Count > Math.Max(0, HtfMax)) { KillHtf(htfZones[0]); htfZones.RemoveAt(0); } }
				}
				// Gaps taller than HtfMaxAtr chart ATRs are skipped and counted. The entry level
				// sits HtfRetracePct of the height from the far edge: bull 100-110 at 60 gives
				// 106, bear gives 104. The stop anchor is the far edge, Bot for a bull gap and Top
				// for a bear gap.
				if (!(a < 1e17 && HtfMaxAtr > 0 && h.Top - h.Bot > a * HtfMaxAtr)) AddSetup(h.Dir, h.Top, h.Bot,
					h.Bot + (h.Top - h.Bot) * (h.Dir == 1 ? HtfRetracePct : 100.0 - HtfRetracePct) / 100.0,
					left + 1, CurrentBar, h.Dir == 1 ? h.Bot : h.Top, true, HtfEntryMode == GaldalinHtfEntry.FirstTouch);
				else skipHtfCap++;
			}

			// maintain higher-timeframe frames
			for (int i = htfZones.Count - 1; i >= 0; i--) {
				// A close through the far edge or an age beyond HtfMaxAge retires a frame; the
				// rest are redrawn each bar.
				HtfZone h = htfZones[i];
				bool broken = h.Dir == 1 ? Close[0] < h.Bot : Close[0] > h.Top;
				bool aged = HtfMaxAge > 0 && CurrentBar - h.Born > HtfMaxAge;
				if (broken || aged) { KillHtf(h); htfZones.RemoveAt(i); continue; }
				DrawHtfZone(h, CurrentBar + ZonesKeep);
			}

			// ---- arm setups -> build the signal card on the entry bar (one per setup)
			for (int i = setups.Count - 1; i >= 0; i--) {
				// Walks backwards so DropSetup can remove entries without skipping any.
				Setup s = setups[i];
				bool drop = false;
				// The entry level counts as tagged only from the bar after arming, once a wick
				// reaches it.
				if (!s.Tag && CurrentBar > s.ChochBar)
					if (s.Dir == 1 ? Low[0] <= s.Mid : High[0] >= s.Mid) s.Tag = true;
				// A close through the gap's far edge invalidates the setup.
				if (s.Dir == 1 ? Close[0] < s.Bot : Close[0] > s.Top) drop = true;
				// Push tracks the best extreme since arming and becomes the signal's Bos for
				// breakeven.
				s.Push = s.Dir == 1 ? Math.Max(s.Push, High[0]) : Math.Min(s.Push, Low[0]);
				// With SetupExpiry 40, a setup armed at bar 1000 is dropped at bar 1041.
				if (!drop && CurrentBar - s.ArmBar > SetupExpiry) drop = true;
				// First touch: any bar after the pivot that reaches the level;
				// otherwise a close back through the level after it was tagged
				bool hitEntry = s.Touch ? CurrentBar > s.ChochBar && (s.Dir == 1 ? Low[0] <= s.Mid : High[0] >= s.Mid)
				                     : s.Tag && (s.Dir == 1 ? Close[0] > s.Mid : Close[0] < s.Mid);
				// Entries need the session window, no flat window and ready day, week and gate
				// data; a gate bias against the setup drops it without a signal.
				if (!drop && sessOk && !inFlatWindow && hitEntry && CommonDataReady) {
					if (UseBiasGate && gateBias != 0 && gateBias != s.Dir) drop = true;
					else {
						// Entry is this bar's close and the stop is the far edge: bull gap 100-110
						// entered at 107 risks 7 points.
						double entry = Close[0], anchor = s.Dir == 1 ? s.Bot : s.Top;
						double riskPts = s.Dir == 1 ? entry - anchor : anchor - entry;
						// MaxRiskTicks and MaxRiskAtr reject wide stops; RequireFreshGap rejects a
						// level that was already closed through since arming.
						if (MaxRiskTicks > 0 && riskPts > MaxRiskTicks * TickSize) riskPts = 0;
						if (MaxRiskAtr > 0 && riskPts > MaxRiskAtr * a) riskPts = 0;
						if (RequireFreshGap && !FreshGap(CurrentBar - s.ArmBar, s.Dir, s.Mid)) riskPts = 0;
						// With MinRTicks 20 and a 0.25 tick, stops under 5 points are skipped and
						// counted.
						if (riskPts > 0 && MinRTicks > 0 && riskPts < MinRTicks * TickSize) { skipMinR++;
							if (Rt) Print("GALDALIN: signal skipped - stop distance " + Px(riskPts) + " is under the " + MinRTicks + "-tick minimum (" + Px(MinRTicks * TickSize) + ")");
							riskPts = 0; }
						if (riskPts > 0 && UseStructFilter) {
							// The target is computed here only for the filter; if any level from
							// LevelBetween lies between entry and target, the signal is skipped
							// and counted.
							double target = Instrument.MasterInstrument.RoundToTickSize(
								s.Dir == 1 ? entry + TpRunR * riskPts : entry - TpRunR * riskPts);
							double hit = LevelBetween(s.Dir, entry, target,
								SeriesPrevHigh(S_DAY), SeriesPrevLow(S_DAY),
								SeriesPrevHigh(S_WEEK), SeriesPrevLow(S_WEEK));
							if (!double.IsNaN(hit)) { skipStruct++;
								if (Rt) Print("GALDALIN: signal skipped - a level at " + Px(hit) + " sits before the " + TpRunR.ToString("0.00") + "R target at " + Px(target));
								riskPts = 0; }
						}
						// Grade A needs both a gate bias agreeing with the setup and a gap-to-arm
						// distance of at most 5 bars, B one of them, C neither. A 15-minute HTF on
						// a 5-minute chart gives 6 - 1 = 5, so it is aligned; on a 1-minute chart
						// it is 29.
						bool biasAgree = gateBias != 0 && gateBias == s.Dir;
						bool aligned = s.ChochBar - s.GapBar <= 5;
						int qs = (biasAgree?1:0) + (aligned?1:0);
						string grade = qs >= 2 ? "A" : qs >= 1 ? "B" : "C";

						// Any filter above leaves risk at 0, so no signal is built, yet the setup
						// is still dropped below.
						if (riskPts > 0) {
							double target = Instrument.MasterInstrument.RoundToTickSize(
								s.Dir == 1 ? entry + TpRunR * riskPts : entry - TpRunR * riskPts);
							// Entry 107, risk 7 and TpRunR 1.1 give a target of 114.7; stop and
							// target are rounded to the tick.
							anchor = Instrument.MasterInstrument.RoundToTickSize(anchor);
							// MarkSignal builds its tag from sigSeq + 1, so it must run before
							// sigSeq is incremented below. That keeps the arrow's tag equal to
							// GALDALIN_A plus the signal's Seq, which KillSig removes.
							if (!HostQuiet) MarkSignal(s.Dir == 1, grade, "HTF");

							// The live card follows the newest signal; the stage loop below clears
							// it when that signal finishes.
							liveDir = s.Dir; liveEntry = entry; liveStop = anchor; liveTarget = target; liveBar = CurrentBar; liveStage = 0; liveBos = s.Push;

							// Seq is the incremented sigSeq and also names the level tags; spread
							// is captured only in real time.
							var sg = new Sig { OriginRealtime = Rt, Dir = s.Dir, Bar = CurrentBar, Htf = s.Htf, Seq = ++sigSeq, Entry = entry, Sl = anchor, Tp = target,
							                   Tag = "GALDALIN_L" + sigSeq, Bos = s.Push, Time = Time[0], SpreadAtSignal = SpreadNow(),
							                   GapAtr = a > 0 ? (s.Top - s.Bot) / a : double.NaN };
							sigs.Add(sg);
							// Publishes to the first free slot for this bar, or counts it when
							// both are taken.
							PublishSig(s.Dir, entry, anchor, target, s.Push, sg.Seq);
							if (ShowLevels) DrawSigLevels(sg, CurrentBar + LvlBars, LaneFor(sg, a));

							string msg = "GALDALIN HTF-" + grade + " " + (s.Dir == 1 ? "BUY" : "SELL") + " " + Instrument.MasterInstrument.Name + " "
							           + BarsPeriod.Value + "m  entry " + Px(entry) + "  SL " + Px(anchor) + "  TP " + Px(target);
							// Each signal gets its own alert id, so two signals do not share a
							// re-arm timer.
							Notify("PFXH_SIG_" + sigSeq, msg);
							if (!HostQuiet) Print(Time[0].ToString("yyyy-MM-dd HH:mm") + "  " + msg);
						}
						// A triggered setup is used up whether or not it produced a signal.
						drop = true;
					}
				}
				if (drop) DropSetup(i);
			}
			// The flat alert fires only on the crossing bar, not through the whole window.
			if (flatFire)
				Notify("PFXH_FLAT", "GALDALIN HTF EOD FLAT " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m  close everything, no new trades until tomorrow");
			// Published so a host can tell when the flat window is in force.
			liveFlatS[0] = inFlatWindow ? 1 : 0;

			// ---- step live trades
			foreach (Sig g in sigs) {
				if (!g.Done) {
					// Lines of a trade still open after LvlStale bars are removed, but it keeps
					// stepping until it finishes.
					if (!g.Retired && CurrentBar - g.Bar > LvlStale) {
						g.Retired = true;
						foreach (string suf in new[] { "E", "Et", "S", "St", "T", "Tt" }) Kill(g.Tag + suf);
					}
					if (StepSig(g, CurrentBar, Open[0], High[0], Low[0], Close[0], inFlatWindow)) {
						// Queued first, so the ledger row is written even if the drawing is later
						// pruned.
						QueueLedger(g);
						if (KeepLevels) DrawSigDone(g, g.Outcome, g.R);
						else KillSig(g);
						if (!HostQuiet) Print("GALDALIN HTF: " + (g.Dir > 0 ? "LONG " : "SHORT ") + g.Outcome + " " + Signed(g.R)
						           + " after " + (CurrentBar - g.Bar) + " bars  (entry " + Px(g.Entry) + ", MFE "
						           + g.MfeR.ToString("0.0#") + "R" + (g.Approx != "" ? ", " + g.Approx : "") + ")");
					}
					else if (ShowLevels && !g.Retired) DrawSigLevels(g, Math.Max(CurrentBar, g.Bar + LvlBars), LaneFor(g, a));
				}
			}
			// The queue is flushed after stepping, so a trade finishing on this bar gets its row
			// this bar unless a write fails.
			FlushLedger();
			// Pruning only removes finished signals from sigs; rows still waiting hold their own
			// reference in ledgerQ.
			PruneSigs();
			// Breakeven is armed after stepping, so a close beyond Bos moves the stop only for the
			// following bars.
			foreach (Sig s in sigs)
				if (ArmBe(s, CurrentBar, Close[0]))
					Notify("PFXH_BE_" + s.Seq, "GALDALIN SL>BE HTF " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m  stop -> " + Px(s.Entry));

			// ---- derive live stage from a live trade on the card's bar; clear when none remain
			liveStage = 0;
			// The live stage follows the open trade that fired on the card's bar.
			foreach (Sig g in sigs) if (!g.Done && g.Bar == liveBar) liveStage = g.Stage;
			// Once no open trade matches the card's bar, the card is cleared.
			if (liveDir != 0 && !sigs.Any(x => !x.Done && x.Bar == liveBar)) {
				liveDir = 0; liveEntry = liveStop = liveTarget = liveBos = double.NaN; liveBar = -1; liveStage = 0;
			}
			liveStageS[0] = liveStage;

			// Context drawing is skipped when a host sets HostQuiet; the strong and weak levels it
			// draws are still tracked above.
			if (!HostQuiet) DrawContext(pivHi, pivLo, rawUp, rawDn, chochUp, chochDn, bosUp, bosDn,
				tOpen, openMin, SeriesPrevHigh(S_DAY), SeriesPrevLow(S_DAY), SeriesPrevHigh(S_WEEK), SeriesPrevLow(S_WEEK), a);
			if (ShowPanel) DrawPanel(Bias(S_B1, emaB1, BiasEma), Bias(S_B2, emaB2, BiasEma), Bias(S_B3, emaB3, BiasEma), a);
		}

		// ====================================================================
		//  chart context
		// ====================================================================
		void PrunePrev(List<PrevStrong> ar, bool isLow)
		{ for (int i = ar.Count - 1; i >= 0; i--) if (isLow ? Close[0] < ar[i].Px : Close[0] > ar[i].Px) ar.RemoveAt(i); }

		void DrawContext(bool ph, bool pl, bool rawUp, bool rawDn, bool chochUp, bool chochDn, bool bosUp, bool bosDn,
		                 DateTime tOpen, int openMin, double pdh, double pdl, double pwh, double pwl, double atrNow)
		{
			// session anchors (NY day/week)
			int ymd = tOpen.Year * 1000 + tOpen.DayOfYear;
			// Day key: year * 1000 + day of year, so 2 February is year * 1000 + 33. A new New
			// York day resets the midnight open and the 08:30 flag.
			if (ymd != nyDatePrev) { nyDatePrev = ymd; midOpen = Open[0]; got830 = false; dayStartBar = CurrentBar; }
			// The 08:30 open is the open of the first bar starting at or after 08:30 New York.
			if (!got830 && openMin >= 8 * 60 + 30) { got830 = true; nyAmOpen = Open[0]; }
			// Week key: ISO-style week number plus year * 100; a new week moves the week start bar
			// used for PWH/PWL lines.
			int wk = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(tOpen,
				System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday) + tOpen.Year * 100;
			if (wk != nyWeekPrev) { nyWeekPrev = wk; wkStartBar = CurrentBar; }

			// Equal highs or lows are those within SweepEqTol ATRs: ATR 4 and 0.15 gives 0.6.
			double tol = atrNow * SweepEqTol;
			if (pl) MergePool(lowPool, Low[SwingLen], CurrentBar - SwingLen, tol, true);
			if (ph) MergePool(hiPool, High[SwingLen], CurrentBar - SwingLen, tol, false);
			// Pools expire after SweepMaxAge bars or on a close through them.
			for (int i = lowPool.Count - 1; i >= 0; i--)
				if (CurrentBar - lowPool[i].Bar > SweepMaxAge || Close[0] < lowPool[i].Px) lowPool.RemoveAt(i);
			for (int i = hiPool.Count - 1; i >= 0; i--)
				if (CurrentBar - hiPool[i].Bar > SweepMaxAge || Close[0] > hiPool[i].Px) hiPool.RemoveAt(i);

			// sweep-and-reject reclaims a grouped pool
			double rg = Math.Max(High[0] - Low[0], Tick);
			// Wicks are taken from the candle body; the range is floored at one tick so a flat bar
			// cannot divide by zero.
			double lWick = Math.Min(Open[0], Close[0]) - Low[0];
			double uWick = High[0] - Math.Max(Open[0], Close[0]);
			double pen = atrNow * 0.05;
			// A pool with two or more touches is removed when a bar pierces it by more than 5% of
			// ATR, closes back inside and has a rejection wick of at least 30% of its range.
			for (int i = lowPool.Count - 1; i >= 0; i--)
				if (Low[0] < lowPool[i].Px - pen && Close[0] > lowPool[i].Px && lWick / rg * 100 >= 30 && lowPool[i].Cnt >= 2) lowPool.RemoveAt(i);
			for (int i = hiPool.Count - 1; i >= 0; i--)
				if (High[0] > hiPool[i].Px + pen && Close[0] < hiPool[i].Px && uWick / rg * 100 >= 30 && hiPool[i].Cnt >= 2) hiPool.RemoveAt(i);

			// Strong levels are redrawn every bar so their lines keep extending; cleared ones lose
			// their tags.
			if (!double.IsNaN(strongLo)) DrawStrong(true); else { Kill("GALDALIN_SLO"); Kill("GALDALIN_SLOt"); }
			if (!double.IsNaN(strongHi)) DrawStrong(false); else { Kill("GALDALIN_SHI"); Kill("GALDALIN_SHIt"); }

			// Previous strong levels are shown only within 3 ATRs of the close.
			double band = atrNow * 3.0;
			var liveTags = new HashSet<string>();
			DrawPrev(arLo, true, band, liveTags); DrawPrev(arHi, false, band, liveTags);
			// Any previous-strong tag not redrawn this bar is removed.
			foreach (string t in prevDrawn.Where(x => !liveTags.Contains(x)).ToList()) { Kill(t); Kill(t + "t"); prevDrawn.Remove(t); }

			// weak level
			int curWk = weakDir == 1 ? lastSHbar : weakDir == -1 ? lastSLbar : -1;
			// The weak line is rebuilt whenever its swing changes or disappears.
			if (ShowWeak) {
				if (weakDrawn != -1 && (weakDir == 0 || weakDrawn != curWk)) { Kill("GALDALIN_WK"); Kill("GALDALIN_WKt"); weakDrawn = -1; }
				if (weakDir != 0) {
					weakDrawn = curWk;
					System.Windows.Media.Brush wc = weakDir == 1 ? CBear : CBull;
					DrawLn("GALDALIN_WK", curWk, weakPx, CurrentBar + 3, weakPx, Fade(wc, 55), DashStyleHelper.Solid, 1);
					DrawTxt("GALDALIN_WKt", (weakDir == 1 ? "Weak High " : "Weak Low ") + Px(weakPx), CurrentBar + 3, weakPx, Fade(wc, 35), fontSmall, System.Windows.TextAlignment.Left);
				}
			}
			// EQ is the midpoint between the weak level and the strong level of the opposite side.
			double strongUsed = weakDir == 1 ? strongLo : weakDir == -1 ? strongHi : double.NaN;
			int sUsedBar = weakDir == 1 ? strongLoBar : weakDir == -1 ? strongHiBar : -1;
			double eq = !double.IsNaN(strongUsed) && !double.IsNaN(weakPx) ? (strongUsed + weakPx) / 2.0 : double.NaN;
			if (ShowEq) {
				if (double.IsNaN(eq)) { if (eqDrawn) { Kill("GALDALIN_EQ"); Kill("GALDALIN_EQt"); eqDrawn = false; } }
				else {
					// EQ starts at the earlier of the strong and weak swings, or 20 bars back
					// without a strong level.
					int eqL = SafeBar(sUsedBar < 0 ? CurrentBar - 20 : Math.Min(sUsedBar, curWk));
					DrawLn("GALDALIN_EQ", eqL, eq, CurrentBar + 3, eq, Fade(CStruct, 45), DashStyleHelper.Solid, 1);
					DrawTxt("GALDALIN_EQt", "EQ " + Px(eq), CurrentBar + 3, eq, Fade(CStruct, 25), fontSmall, System.Windows.TextAlignment.Left);
					eqDrawn = true;
				}
			}

			// supply and demand zones: new, tested, broken
			if (ShowSd && rawUp) FindSd(1, atrNow * SdMinGapAtr);
			// New supply/demand zones are sought only on bars that break structure.
			if (ShowSd && rawDn) FindSd(-1, atrNow * SdMinGapAtr);
			// Zones become tested on a contact after their birth bar; a close through the far side
			// breaks them.
			for (int i = sd.Count - 1; i >= 0; i--) {
				SdZone z = sd[i];
				if (CurrentBar > z.Born && ZoneContact(z.Dir, z.Top, z.Bot, Low[0], High[0])) z.Tested = true;
				bool cb = z.Dir == 1 ? Close[0] < z.Bot : Close[0] > z.Top;
				// LeaveOnChart keeps a broken zone in the list unchanged; KeepAsBreaker redraws it
				// in the opposite colour; Remove deletes it.
				if (cb && SdBroken != GaldalinHtfSdBroken.LeaveOnChart) {
					if (SdBroken == GaldalinHtfSdBroken.KeepAsBreaker) {
						System.Windows.Media.Brush cb2 = z.Dir == 1 ? CBearZone : CBull;
						z.Breaker = true; z.BrBar = CurrentBar;
						DrawRect(z.Tag, z.ObBar, z.Top, CurrentBar + 3, z.Bot, Fade(cb2, 55), cb2, 10);
						DrawTxt(z.Tag + "t", "Breaker", CurrentBar + 3, (z.Top + z.Bot) / 2, Fade(cb2, 20), fontSmall, System.Windows.TextAlignment.Left);
						breakers.Add(z);
						// Breakers beyond TradedKeep lose the oldest first.
						while (breakers.Count > TradedKeep) { KillZone(breakers[0].Tag); breakers.RemoveAt(0); }
					} else KillZone(z.Tag);
					sd.RemoveAt(i);
				}
			}
			// breakers age out
			for (int i = breakers.Count - 1; i >= 0; i--) {
				// Breakers expire FlippedKeep bars after they broke and are redrawn until then.
				if (CurrentBar - breakers[i].BrBar > FlippedKeep) { KillZone(breakers[i].Tag); breakers.RemoveAt(i); continue; }
				SdZone z = breakers[i];
				DrawTxt(z.Tag + "t", "Breaker", CurrentBar + 3, (z.Top + z.Bot) / 2, Fade(z.Dir == 1 ? CBearZone : CBull, 20), fontSmall, System.Windows.TextAlignment.Left);
				System.Windows.Media.Brush bc = z.Dir == 1 ? CBearZone : CBull;
				DrawRect(z.Tag, z.ObBar, z.Top, CurrentBar + 3, z.Bot, Fade(bc, 55), bc, 10);
			}
			// redraw the zones; the declutter cover-check uses the overlap fraction
			double thr = DeclutterPct / 100.0;
			// A zone covered at least DeclutterPct by a breaker or HTF frame is hidden or drawn as
			// an outline; 75 with a 0.75 overlap hides it.
			foreach (SdZone z in sd)
				DrawSd(z, DeclutterPct > 0 && (breakers.Any(b => OvFrac(z.Top, z.Bot, b.Top, b.Bot) >= thr) || htfZones.Any(q => OvFrac(z.Top, z.Bot, q.Top, q.Bot) >= thr)));

			// structure labels
			if (ShowStruct && chochUp && lastSHbar >= 0) DrawStruct(lastSHbar, lastSH, "ChoCH");
			// Each label marks the broken swing from its pivot bar to the break bar.
			if (ShowStruct && chochDn && lastSLbar >= 0) DrawStruct(lastSLbar, lastSL, "ChoCH");
			if (ShowStruct && bosUp && lastSHbar >= 0) DrawStruct(lastSHbar, lastSH, "BOS");
			if (ShowStruct && bosDn && lastSLbar >= 0) DrawStruct(lastSLbar, lastSL, "BOS");
			// Keeps the newest ChoCH, the newest BOS after it and StructKeep other labels.
			if (ShowStruct) PruneStruct();

			if (ShowKeyLvls) DrawKeyLevels(pdh, pdl, pwh, pwl);
			if (ShowShelves) DrawShelves();
		}

		/// <summary>
		/// Skips the level that is the current strong one, since DrawStrong already draws it, and
		/// records every tag drawn so stale ones can be removed.
		/// </summary>
		void DrawPrev(List<PrevStrong> ar, bool isLow, double band, HashSet<string> liveTags)
		{
			int idx = isLow ? strongLoBar : strongHiBar;
			System.Windows.Media.Brush col = isLow ? CBull : CBear;
			foreach (PrevStrong s in ar) {
				if (!ShowStrong || !ShowPrevStrong || s.Bar == idx) continue;
				if (Math.Abs(Close[0] - s.Px) > band) continue;
				DrawLn(s.Tag, s.Bar, s.Px, CurrentBar + 3, s.Px, Fade(col, 25), DashStyleHelper.DashDot, 1);
				DrawTxt(s.Tag + "t", (s.Plus ? (isLow ? "Strong Low+ " : "Strong High+ ") : (isLow ? "Strong Low " : "Strong High ")) + Px(s.Px),
				        CurrentBar + 3, s.Px, Fade(col, 15), fontSmall, System.Windows.TextAlignment.Left);
				liveTags.Add(s.Tag); prevDrawn.Add(s.Tag);
			}
		}
		/// <summary>
		/// Walks from the newest label to the latest ChoCH, noting the newest BOS on the way; both
		/// are spared while the rest beyond StructKeep are removed.
		/// </summary>
		void PruneStruct()
		{
			int latestChoch = -1, newestBos = -1;
			for (int i = structMarks.Count - 1; i >= 0; i--) {
				if (structMarks[i].Choch) { latestChoch = i; break; }
				if (newestBos < 0) newestBos = i;
			}
			int others = 0;
			for (int i = structMarks.Count - 1; i >= 0; i--) {
				StructMark m = structMarks[i];
				if (i == latestChoch || i == newestBos) continue;
				if (++others > Math.Max(0, StructKeep)) { Kill(m.Tag); Kill(m.Tag + "t"); structMarks.RemoveAt(i); }
			}
		}
		/// <summary>
		/// Merges equal levels: with tolerance 0.6 a pool at 100.0 and a new low at 100.4 becomes
		/// two touches at 100.0, the lower price kept for lows.
		/// </summary>
		void MergePool(List<Pool> pool, double px, int bar, double tol, bool isLow)
		{
			foreach (Pool p in pool)
				if (Math.Abs(p.Px - px) <= tol) {
					p.Cnt++; p.Bar = bar; p.Px = isLow ? Math.Min(p.Px, px) : Math.Max(p.Px, px); return;
				}
			pool.Add(new Pool { Px = px, Bar = bar, Cnt = 1 });
		}
		/// <summary>
		/// Finds the order-block candle of the leg that just broke structure: for a bull break, the
		/// first bearish candle scanning back, required by default to sit at or beyond a
		/// displacement gap.
		/// </summary>
		void FindSd(int dir, double gsz)
		{
			int brk = dir == 1 ? lastSLbar : lastSHbar;
			// Looks back to the opposite swing, capped at 60 bars and at CurrentBar - 2; without a
			// swing it uses SdLegBack.
			int n = Math.Min(Math.Min(brk < 0 ? SdLegBack : CurrentBar - brk, 60), CurrentBar - 2);
			int oi = -1; bool haveG = false;
			for (int k = 1; k <= n; k++) {
				if (!haveG && k >= 3) {
					// Displacement gap for a bull leg: the low two bars later is above this bar's
					// high by more than gsz.
					if (dir == 1 ? (Low[k-2] > High[k] && Low[k-2] - High[k] > gsz) : (High[k-2] < Low[k] && Low[k] - High[k-2] > gsz)) haveG = true;
				}
				// With SdStrong off the first opposite candle is taken with no gap needed.
				if (dir == 1 ? Close[k] < Open[k] : Close[k] > Open[k])
					if (haveG || !SdStrong) { oi = k; break; }
			}
			if (oi > 0) {
				int ob = CurrentBar - oi;
				// The same order-block bar never makes a second zone.
				if (dir == 1 ? ob != lastSdUpBar : ob != lastSdDnBar) {
					if (dir == 1) lastSdUpBar = ob; else lastSdDnBar = ob;
					// The zone spans the candle's full range and may already count as tested from
					// earlier price action.
					var z = new SdZone { Top = High[oi], Bot = Low[oi], Dir = dir, ObBar = ob, Born = CurrentBar,
					                     Tested = SdWasTested(ob, dir, High[oi], Low[oi]), Tag = "GALDALIN_SD" + (++sdSeq) };
					sd.Add(z);
					while (sd.Count > SdMax) { KillZone(sd[0].Tag); sd.RemoveAt(0); }
					DrawSd(z, false);
				}
			}
		}
		/// <summary>
		/// Fill opacity is 12 for fresh zones, 4 for tested ones and 0 for covered ones drawn as
		/// outlines.
		/// </summary>
		void DrawSd(SdZone z, bool hidden)
		{
			System.Windows.Media.Brush c = z.Dir == 1 ? CBull : CBearZone;
			if (hidden && HideOverlap) { KillZone(z.Tag); return; }
			DrawRect(z.Tag, z.ObBar, z.Top, CurrentBar + 3, z.Bot, Fade(c, 45), c, hidden ? 0 : z.Tested ? 4 : 12);
			DrawTxt(z.Tag + "t", (z.Dir == 1 ? "Demand" : "Supply") + (z.Tested ? " · tested" : " · fresh"), CurrentBar + 3, (z.Top + z.Bot) / 2,
			        Fade(c, 15), fontSmall, System.Windows.TextAlignment.Left);
		}
		void DrawStrong(bool isLow)
		{
			if (!ShowStrong) return;
			if (isLow) {
				DrawLn("GALDALIN_SLO", strongLoBar, strongLo, CurrentBar + 3, strongLo, CBull, DashStyleHelper.DashDot, 1);
				bool plus = !double.IsNaN(prevSL) && strongLo < prevSL;
				DrawTxt("GALDALIN_SLOt", (plus ? "Strong Low+ " : "Strong Low ") + Px(strongLo), CurrentBar + 3, strongLo, CBull, fontSmall, System.Windows.TextAlignment.Left);
			} else {
				DrawLn("GALDALIN_SHI", strongHiBar, strongHi, CurrentBar + 3, strongHi, CBear, DashStyleHelper.DashDot, 1);
				bool plus = !double.IsNaN(prevSH) && strongHi > prevSH;
				DrawTxt("GALDALIN_SHIt", (plus ? "Strong High+ " : "Strong High ") + Px(strongHi), CurrentBar + 3, strongHi, CBear, fontSmall, System.Windows.TextAlignment.Left);
			}
		}
		/// <summary>
		/// Each label gets a new tag, so labels accumulate until PruneStruct or the cap of 150
		/// removes them.
		/// </summary>
		void DrawStruct(int fromBarRaw, double lvl, string txt)
		{
			int fromBar = SafeBar(fromBarRaw);
			string tag = "GALDALIN_ST" + (++structSeq);
			DrawLn(tag, fromBar, lvl, CurrentBar, lvl, CStruct, DashStyleHelper.DashDot, 1);
			DrawTxt(tag + "t", txt, (fromBar + CurrentBar) / 2, lvl, CStruct, fontSmall, System.Windows.TextAlignment.Center);
			structMarks.Add(new StructMark { Tag = tag, Bar = CurrentBar, Choch = txt == "ChoCH" });
			while (structMarks.Count > 150) { Kill(structMarks[0].Tag); Kill(structMarks[0].Tag + "t"); structMarks.RemoveAt(0); }
		}
		/// <summary>
		/// Rebuilt from scratch each bar because merged labels and positions can change.
		/// </summary>
		void DrawKeyLevels(double pdh, double pdl, double pwh, double pwl)
		{
			foreach (string t in klTags) { Kill(t); Kill(t + "t"); }
			klTags.Clear();
			var levels = new List<KeyLvl>();
			// Without a day or week start bar the lines begin 100 or 300 bars back.
			int fromDay = dayStartBar < 0 ? CurrentBar - 100 : dayStartBar;
			int fromWeek = wkStartBar < 0 ? CurrentBar - 300 : wkStartBar;
			// Levels within two ticks merge into one line with joined labels, such as
			// "PDH·Midnight", starting at the earlier anchor.
			Action<double,string,System.Windows.Media.Brush,int> addLevel = delegate(double px, string txt, System.Windows.Media.Brush c, int from) {
				if (double.IsNaN(px)) return;
				foreach (KeyLvl L in levels)
					if (Math.Abs(L.Px - px) <= Tick * 2) { L.Txt += "·" + txt; L.FromBar = Math.Min(L.FromBar, from); return; }
				levels.Add(new KeyLvl { Px = px, Txt = txt, C = c, FromBar = from });
			};
			if (ShowPD) { addLevel(pdh, "PDH", CBear, fromDay); addLevel(pdl, "PDL", CBull, fromDay); }
			if (ShowPW) { addLevel(pwh, "PWH", CBear, fromWeek); addLevel(pwl, "PWL", CBull, fromWeek); }
			if (ShowMid) addLevel(midOpen, "Midnight", CStruct, fromDay);
			if (ShowNyO) addLevel(nyAmOpen, "NY 08:30", CStruct, fromDay);
			int kc = 0;
			foreach (KeyLvl L in levels) {
				string tag = "GALDALIN_K" + (kc++);
				DrawLn(tag, L.FromBar, L.Px, CurrentBar + 3, L.Px, L.C, DashStyleHelper.DashDot, 1);
				DrawTxt(tag + "t", L.Txt + " " + Px(L.Px), CurrentBar + 3, L.Px, L.C, fontSmall, System.Windows.TextAlignment.Left);
				klTags.Add(tag);
			}
		}
		/// <summary>
		/// Shelves are pools with at least ShelfMinCnt touches; lows are drawn before highs,
		/// ShelfMax in total.
		/// </summary>
		void DrawShelves()
		{
			foreach (string t in shelfTags) { Kill(t); Kill(t + "t"); }
			shelfTags.Clear();
			int sc = 0;
			foreach (Pool p in lowPool) if (p.Cnt >= ShelfMinCnt && sc < ShelfMax) DrawShelf(p, CBull, ++sc);
			foreach (Pool p in hiPool) if (p.Cnt >= ShelfMinCnt && sc < ShelfMax) DrawShelf(p, CBearZone, ++sc);
		}
		void DrawShelf(Pool p, System.Windows.Media.Brush c, int n)
		{
			// Shelf tags are numbered by position each bar, so the previous bar's set is removed
			// first.
			string tag = "GALDALIN_SH" + n;
			DrawLn(tag, p.Bar, p.Px, CurrentBar + 3, p.Px, Fade(c, 45), DashStyleHelper.Solid, 1);
			DrawTxt(tag + "t", "≡" + p.Cnt, CurrentBar + 3, p.Px, Fade(c, 25), fontSmall, System.Windows.TextAlignment.Left);
			shelfTags.Add(tag);
		}

		// ====================================================================
		//  setups / signals (one separate card per signal)
		// ====================================================================
		void AddSetup(int dir, double top, double bot, double mid, int gapBar, int cBar, double anchor, bool htf = false, bool htfTouch = false)
		{
			// one setup per zone and source
			foreach (Setup s in setups) if (s.Htf == htf && s.Dir == dir && Math.Abs(s.Top - top) < Tick && Math.Abs(s.Bot - bot) < Tick) return;
			// A setup on the same zone within a tick, from the same source and direction, is not
			// armed twice. ChochBar is the arming bar here, so the entry tag waits for the next
			// bar.
			setups.Add(new Setup { Dir = dir, Top = top, Bot = bot, Mid = mid, GapBar = gapBar, ArmBar = CurrentBar,
				ChochBar = cBar, Tag = false, Anchor = anchor, Push = dir == 1 ? High[0] : Low[0], ZoneTag = null, Htf = htf, Touch = htfTouch });
			// Both caps are floored at 1; the oldest setup of a kind is dropped first.
			int engCap = Math.Max(1, MaxSetups);
			int htfCap = Math.Max(1, MaxHtfSignals);
			int cSlm = 0, cHtf = 0;
			foreach (Setup t in setups) { if (t.Htf) cHtf++; else cSlm++; }
			while (cSlm > engCap) { int i = setups.FindIndex(q => !q.Htf); if (i < 0) break; DropSetup(i); cSlm--; }
			while (cHtf > htfCap) { int i = setups.FindIndex(q => q.Htf); if (i < 0) break; DropSetup(i); cHtf--; }
		}
		void DropSetup(int idx) { setups.RemoveAt(idx); }

		/// <summary>
		/// Returns the level nearest to entry that lies strictly between entry and target, or NaN
		/// when none does.
		/// </summary>
		double LevelBetween(int dir, double entry, double target, double pdh, double pdl, double pwh, double pwl)
		{
			// The half-tick margin ignores levels sitting at entry or at the target.
			double eps = TickSize * 0.5, hit = double.NaN;
			Action<double> cand = delegate(double L)
			{
				if (double.IsNaN(L)) return;
				if (!(dir == 1 ? (L > entry + eps && L < target - eps) : (L < entry - eps && L > target + eps))) return;
				if (double.IsNaN(hit) || Math.Abs(L - entry) < Math.Abs(hit - entry)) hit = L;
			};
			cand(weakPx); cand(strongHi); cand(strongLo);
			foreach (PrevStrong s in arHi) cand(s.Px);
			foreach (PrevStrong s in arLo) cand(s.Px);
			cand(pdh); cand(pdl); cand(pwh); cand(pwl);
			return hit;
		}

		/// <summary>Publish the FIRST signal this bar; if a second follows on the
		/// same bar it goes to the *2 slot. Each slot carries the engine that
		/// owns it so the host can drop same-direction duplicates.</summary>
		void PublishSig(int dir, double e, double st, double tp, double bos, int id)
		{
			// Counts every signal of the bar; the first goes to the main slot and the second to
			// the *2 slot.
			int n = (int)sigCountS[0] + 1; sigCountS[0] = n;
			if (sigDirS[0] == 0) {
				sigDirS[0] = dir; sigEntryS[0] = e; sigStopS[0] = st; sigTargetS[0] = tp; sigBosS[0] = bos; sigIdS[0] = id;
				sigEngS[0] = EngineId; return;
			}
			// A third signal on one bar is only counted and printed.
			if (n > 2) { if (!HostQuiet) Print(Time[0].ToString("yyyy-MM-dd HH:mm") + "  " + Name + ": signal " + n + " on this bar has no published slot (" + (dir == 1 ? "BUY " : "SELL ") + Px(e) + ") - SigCount reads " + n + ". It is still drawn, alerted and written to the ledger."); return; }
			sig2DirS[0] = dir; sig2EntryS[0] = e; sig2StopS[0] = st; sig2TargetS[0] = tp; sig2BosS[0] = bos; sig2IdS[0] = id;
			sig2EngS[0] = EngineId;
		}
		void MarkSignal(bool isLong, string grade, string src)
		{
			// Uses the next sequence number, which must still match the signal's Seq once it is
			// incremented.
			string tag = "GALDALIN_A" + (sigSeq + 1);
			string txt = grade + (src != "" ? " " + src : "");
			// The arrow sits two ticks beyond the bar's extreme and its label six.
			if (isLong) Draw.ArrowUp(this, tag, false, 0, Low[0] - TickOffset(2), CBull);
			else Draw.ArrowDown(this, tag, false, 0, High[0] + TickOffset(2), CBear);
			DrawTxt(tag + "t", txt, CurrentBar, isLong ? Low[0] - TickOffset(6) : High[0] + TickOffset(6), isLong ? CBull : CBear, fontSmall, System.Windows.TextAlignment.Center);
		}
		double TickOffset(int n) { return Tick * n; }

		// --------------------------------------------------------- signal card
		int LaneFor(Sig g, double atrNow)
		{
			// Lanes are used only when tag spreading is on with a positive gap and ATR.
			if (TagFix != GaldalinHtfTagFix.On || TagGap <= 0 || atrNow <= 0) return 0;
			int lanes = 0;
			// A signal's lane is the number of older open signals whose entries lie within TagGap
			// ATRs; 0.65 and ATR 4 gives 2.6 points.
			foreach (Sig t in sigs)
				if (!t.Done && t.Seq < g.Seq && Math.Abs(t.Entry - g.Entry) < TagGap * atrNow) lanes++;
			return lanes;
		}

		void DrawSigLevels(Sig g, int right, int lane)
		{
			// Lane 1 with a stagger of 4 shifts the tags 14 bars right, with the stop tag 4 and
			// the target tag 8 further.
			int off = lane * (LvlStagger * 3 + 2);
			int xE = right + off, xS = xE + LvlStagger, xT = xE + 2 * LvlStagger;
			System.Windows.Media.Brush dc = g.Dir > 0 ? CBull : CBear;
			// The R ratio is shown only when a stop exists.
			double rp = g.Sl > 0 ? Math.Abs(g.Entry - g.Sl) : 0.0;

			if (ShadeRisk) {
				if (g.Sl > 0) DrawRect(g.Tag + "RB", g.Bar, g.Entry, right, g.Sl, System.Windows.Media.Brushes.Transparent, CStopLvl, 10);
				DrawRect(g.Tag + "TB", g.Bar, g.Entry, right, g.Tp, System.Windows.Media.Brushes.Transparent, CTarget, 10);
			}
			DrawLn(g.Tag + "E", g.Bar, g.Entry, xE, g.Entry, dc, DashStyleHelper.Dash, 2);
			DrawTxt(g.Tag + "Et", " ENTRY  " + Px(g.Entry) + SrcTxt(g), xE, g.Entry, dc, fontSmall, System.Windows.TextAlignment.Left);
			if (g.Sl > 0) {
				DrawLn(g.Tag + "S", g.Bar, g.Sl, xS, g.Sl, CStopLvl, DashStyleHelper.DashDot, 1);
				DrawTxt(g.Tag + "St", " STOP   " + Px(g.Sl) + "   " + TickTxt(g.Entry, g.Sl), xS, g.Sl, CStopLvl, fontSmall, System.Windows.TextAlignment.Left);
			}
			DrawLn(g.Tag + "T", g.Bar, g.Tp, xT, g.Tp, CTarget, DashStyleHelper.DashDot, 1);
			DrawTxt(g.Tag + "Tt", " TARGET " + Px(g.Tp) + "   " + TickTxt(g.Entry, g.Tp)
				+ (rp > 0 ? "  ·  " + (Math.Abs(g.Tp - g.Entry) / rp).ToString("0.0#") + "R" : ""), xT, g.Tp, CTarget, fontSmall, System.Windows.TextAlignment.Left);
		}

		void DrawSigDone(Sig g, string outc, double R)
		{
			// Keeps the entry line tag, which is redrawn faded below when ShowLevels is on.
			foreach (string s in new[] { "Et", "S", "St", "T", "Tt" }) Kill(g.Tag + s);
			// The finished frame spans at least four bars so a quick trade stays readable.
			int xr = Math.Max(g.DoneBar, g.Bar + 4);
			System.Windows.Media.Brush dc = g.Dir > 0 ? CBull : CBear;
			if (ShadeRisk) {
				if (g.Sl > 0) DrawRect(g.Tag + "RB", g.Bar, g.Entry, xr, g.Sl, System.Windows.Media.Brushes.Transparent, CStopLvl, 7);
				DrawRect(g.Tag + "TB", g.Bar, g.Entry, xr, g.Tp, System.Windows.Media.Brushes.Transparent, CTarget, 7);
			} else { Kill(g.Tag + "RB"); Kill(g.Tag + "TB"); }
			if (ShowLevels) DrawLn(g.Tag + "E", g.Bar, g.Entry, xr, g.Entry, Fade(dc, 60), DashStyleHelper.Dash, 1);
			if (ShowOutcome) {
				// Stops and break-evens are labelled at the stop price; every other outcome at the
				// target.
				bool below = outc == "SL" || outc == "BE";
				System.Windows.Media.Brush dcr = outc == "TP" ? CTarget : outc == "SL" ? CStopLvl : Fade(CTitle, 70);
				string icon = outc == "TP" ? "✔" : outc == "SL" ? "✘" : "·";
				DrawTxt(g.Tag + "O", " " + icon + " " + Signed(R) + "  " + OutcomeWord(outc) + SrcTxt(g),
					xr, below ? g.Sl : g.Tp, dcr, fontSmall, System.Windows.TextAlignment.Left);
			}
		}

		/// <summary>
		/// Keeps the newest SignalKeep finished signals; open ones are never pruned.
		/// </summary>
		void PruneSigs()
		{
			int held = 0;
			for (int i = sigs.Count - 1; i >= 0; i--)
				if (sigs[i].Done && ++held > Math.Max(0, SignalKeep)) { KillSig(sigs[i]); sigs.RemoveAt(i); }
		}

		/// <summary>
		/// Removes every tag a signal can own, including its arrow and arrow label.
		/// </summary>
		void KillSig(Sig g)
		{
			foreach (string s in new[] { "E", "Et", "S", "St", "T", "Tt", "O", "RB", "TB" }) Kill(g.Tag + s);
			Kill("GALDALIN_A" + g.Seq);
			Kill("GALDALIN_A" + g.Seq + "t");
		}

		// ====================================================================
		//  panel
		// ====================================================================
		void DrawPanel(int b1, int b2, int b3, double atrNow)
		{
			var sb = new System.Text.StringBuilder();
			sb.AppendLine("GALDALIN HTF " + Version + "  " + Instrument.MasterInstrument.Name + " " + BarsPeriod.Value + "m");
			if (ShowBias) {
				sb.AppendLine("Bias " + BiasTf1 + "m   " + (b1 == 1 ? "Up" : b1 == -1 ? "Down" : "-"));
				sb.AppendLine("Bias " + BiasTf2 + "m   " + (b2 == 1 ? "Up" : b2 == -1 ? "Down" : "-"));
				sb.AppendLine("Bias " + BiasTf3 + "m   " + (b3 == 1 ? "Up" : b3 == -1 ? "Down" : "-"));
			}
			sb.AppendLine("Structure  " + (trendDir == 1 ? "Bullish" : trendDir == -1 ? "Bearish" : "-"));
			sb.AppendLine("Armed      " + setups.Count);
			double nearE = double.NaN;
			foreach (Setup s in setups)
				if (double.IsNaN(nearE) || Math.Abs(Close[0] - s.Mid) < Math.Abs(Close[0] - nearE)) { nearE = s.Mid; }
			// Distance to it in ATRs: 6 points with ATR 4 gives 1.5.
			sb.AppendLine("Next entry " + (!double.IsNaN(nearE) ? Px(nearE) + " (" + (Math.Abs(Close[0] - nearE) / atrNow).ToString("0.0#") + " ATR)" : "-"));

			bool any = false;
			foreach (Sig g in sigs) {
				if (g.Done) continue;
				any = true;
				// Open R at the close: long entry 100, stop 98, close 101 gives +0.5R.
				double run = Math.Abs(g.Entry - g.Sl), rm = run > 0 ? (g.Dir == 1 ? Close[0] - g.Entry : g.Entry - Close[0]) / run : 0;
				bool atBe = RunBE && g.Stage >= 1;
				sb.AppendLine("LIVE HTF " + (g.Dir > 0 ? "LONG " : "SHORT") + "  " + Px(g.Entry) + " → " + Px(g.Tp)
					+ "   now " + Signed(rm) + "   " + (CurrentBar - g.Bar) + "b");
				sb.AppendLine("  stop  " + Px(atBe ? g.Entry : g.Sl) + (atBe ? "  (BE)" : ""));
			}
			if (!any) sb.AppendLine("Live       -");

			int tp = 0, tl = 0, tx = 0; double pl = 0;
			// Counts target, stop and other exits among kept finished signals; the R total
			// includes all three.
			foreach (Sig g in sigs) if (g.Done) { if (g.Outcome == "TP") tp++; else if (g.Outcome == "SL") tl++; else tx++; pl += g.R; }
			int tot = tp + tl + tx;
			// The win rate ignores exits other than target and stop.
			sb.AppendLine(tot > 0 ? ("LAST " + tot + "   " + tp + "W " + tl + "L" + (tx > 0 ? " " + tx + "X" : "") + "   " + Signed(pl)
				+ "   win " + (tp + tl > 0 ? (100.0 * tp / (tp + tl)).ToString("0") : "-") + "%")
				: ("LAST " + SignalKeep + "  no finished signals yet"));
			if (skipMinR > 0 || skipStruct > 0 || skipHtfCap > 0) sb.AppendLine("Skipped    " + skipMinR + " min-R, " + skipStruct + " level" + (skipHtfCap > 0 ? ", " + skipHtfCap + " HTF size" : ""));
			if (RiskPct > 0 && AccountSize > 0 && !double.IsNaN(nearE)) {
				// size from the live trade's risk, else from the minimum stop distance
				double pv = Instrument.MasterInstrument.PointValue;
				// Sizing uses the live risk, else the minimum stop: 50000 at 1% with 5 points risk
				// and point value 20 gives 500 / 100 = 5.
				double risk = liveDir != 0 && !double.IsNaN(liveEntry) && !double.IsNaN(liveStop) ? Math.Abs(liveEntry - liveStop) : MinRTicks * TickSize;
				int lot = AccountSize > 0 && pv > 0 && risk > 0 ? (int)Math.Floor(AccountSize * RiskPct / 100.0 / (risk * pv)) : 0;
				sb.AppendLine("Size " + lot + " (" + RiskPct + "% @ " + Px(risk) + ")");
			}

			TextPosition pos = PanelPos == GaldalinHtfPanelPos.TopRight ? TextPosition.TopRight : PanelPos == GaldalinHtfPanelPos.TopLeft ? TextPosition.TopLeft
			                 : PanelPos == GaldalinHtfPanelPos.BottomLeft ? TextPosition.BottomLeft : TextPosition.BottomRight;
			// One fixed-position text block, replaced each bar.
			Draw.TextFixed(this, "PFXH_PANEL", sb.ToString().TrimEnd(), pos,
				CTitle, fontSmall,
				Fade(CStruct, 60), System.Windows.Media.Brushes.Black, 75);
		}

		// ====================================================================
		//  alerts
		// ====================================================================
		void Notify(string id, string msg)
		{
			if (!AlertOn) return;
			// Alerts and Telegram pushes fire only on realtime bars, never during history.
			if (!Rt) return;   // pushes are live-only
			string snd = System.IO.Path.Combine(NinjaTrader.Core.Globals.InstallDir, "sounds", AlertSound);
			Alert(id, Priority.High, msg, snd, AlertRearmSec, System.Windows.Media.Brushes.Black, System.Windows.Media.Brushes.White);
			// Telegram needs both a bot token and a chat id.
			if (TelegramOn && TelegramBotToken.Length > 0 && TelegramChatId.Length > 0) {
				try {
					string url = "https://api.telegram.org/bot" + TelegramBotToken + "/sendMessage";
					var form = new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string> { { "chat_id", TelegramChatId }, { "text", msg } });
					// The post runs on a background task and its errors are swallowed, so a
					// failure never blocks the bar.
					System.Threading.Tasks.Task.Run(async () => { try { await http.PostAsync(url, form); } catch { } });
				} catch { }
			}
		}

		/// <summary>
		/// One shared client is reused for every Telegram post across instances.
		/// </summary>
		static readonly System.Net.Http.HttpClient http = new System.Net.Http.HttpClient();

		// ---------------------------------------------------------------- ledger
		internal static Action<string,string> LedgerAppend = File.AppendAllText;
		/// <summary>
		/// Spread is read only in real time; errors or history give 0.
		/// </summary>
		double SpreadNow() { try { return Rt ? Math.Max(0, GetCurrentAsk() - GetCurrentBid()) : 0; } catch { return 0; } }
		/// <summary>
		/// Only signals from LedgerStart on, and only realtime ones unless LedgerHistorical is set,
		/// are eligible, once each.
		/// </summary>
		bool LedgerEligible(Sig g) { return LedgerOn && !g.Written && !g.Queued && g.Time >= LedgerStart && (g.OriginRealtime || LedgerHistorical); }
		void QueueLedger(Sig g) { if (LedgerEligible(g)) { g.Queued = true; g.LedgerNextBar = CurrentBar; ledgerQ.Add(g); } }
		/// <summary>
		/// After LedgerMaxTries failed writes a row is dropped and the count grows.
		/// </summary>
		const int LedgerMaxTries = 10; int dLedgerGaveUp;
		void FlushLedger()
		{
			while (ledgerQ.Count > 0) {
				Sig g = ledgerQ[0];
				// Rows are written in order; the first one not yet due stops the flush.
				if (g.LedgerNextBar > CurrentBar) return;
				// Failures back off by 2^tries bars, capped at 64: retries come 2, 4, 8, 16, 32
				// and 64 bars later.
				if (TryWriteRow(g)) ledgerQ.RemoveAt(0);
				else if (++g.LedgerTries >= LedgerMaxTries) { dLedgerGaveUp++; ledgerQ.RemoveAt(0); Print("GALDALIN HTF ledger: gave up on signal " + g.Seq + " after " + LedgerMaxTries + " failed writes - it is NOT in " + Path.GetFileName(ledgerPath ?? "")); }
				else { g.LedgerNextBar = CurrentBar + Math.Min(64, 1 << g.LedgerTries); return; }
			}
		}

		// Unique audit key: signal id and run id.
		string RowKey(Sig g) { return "," + g.Seq.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + auditRunId + ","; }

		/// <summary>
		/// Joins the exit settings that change R into one string for the ledger's Model column.
		/// </summary>
		string ModelTag()
		{
			// Must name every choice that changes R, so two differently-tuned
			// HTF runs never share a model string.
			return "htf1.03|samebar=" + SameBar
				+ "|be=" + (RunBE ? "on" : "off")
				+ "|time=" + (TimeExit ? TimeExitBars.ToString(System.Globalization.CultureInfo.InvariantCulture) : "off")
				+ "|eod=" + (UseFlat ? (FlatHourNy.ToString("00") + ":" + FlatMinuteNy.ToString("00")) : "off")
				+ "|exits=next-open";
		}

		/// <summary>Append one finished signal as a CSV row in LedgerHeader's
		/// column order. A retry first checks whether the row already landed.</summary>
		bool TryWriteRow(Sig g)
		{
			// Writing waits until the file has a matching header; otherwise it returns false and
			// retries later.
			LedgerOpen();
			if (!ledgerReady) return false;
			try {
				// A retry first scans the file for ",SignalId,RunId," so a row that landed before
				// an error is not written twice.
				if (g.LedgerTries > 0 && File.Exists(ledgerPath) && File.ReadAllText(ledgerPath).Contains(RowKey(g))) { g.Written = true; return true; }
				var inv = System.Globalization.CultureInfo.InvariantCulture;
				// Values are joined in header order with invariant formatting; empty strings stand
				// in for NaN gap size or exit price.
				LedgerAppend(ledgerPath, string.Join(",",
					g.Time.ToString("yyyy.MM.dd HH:mm"), g.Dir == 1 ? "BUY" : "SELL",
					g.Entry.ToString(inv), g.Sl.ToString(inv), g.Tp.ToString(inv),
					g.R.ToString("0.0000", inv), g.Outcome, (g.DoneBar - g.Bar).ToString(inv),
					g.MfeR.ToString("0.0000", inv), g.MaeR.ToString("0.0000", inv),
					double.IsNaN(g.GapAtr) ? "" : g.GapAtr.ToString("0.0000", inv), "GapEdge", g.Htf ? "HTF":"FVG", g.Seq.ToString(inv), auditRunId, ModelTag(),
					double.IsNaN(g.ExitPx) ? "" : g.ExitPx.ToString(inv), g.Approx) + "\r\n");
				g.Written = true; return true;
			} catch (Exception e) { Print("GALDALIN HTF ledger: " + e.Message + " - will retry"); return false; }
		}
		void LedgerOpen()
		{
			if (ledgerReady) return;
			try {
				// An existing file with a different header is rotated, never
				// appended to - its rows would misalign every column.
				if (File.Exists(ledgerPath)) {
					string head = "";
					using (var fr = new StreamReader(ledgerPath)) head = fr.ReadLine() ?? "";
					// A file whose first line differs from LedgerHeader is renamed with a
					// timestamp suffix and a fresh file is started.
					if (head.Trim() != LedgerHeader) {
						string rotated = Path.Combine(Path.GetDirectoryName(ledgerPath),
							Path.GetFileNameWithoutExtension(ledgerPath) + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
						File.Move(ledgerPath, rotated);
						Print("GALDALIN HTF ledger: " + Path.GetFileName(ledgerPath) + " used an older column set - moved to " + Path.GetFileName(rotated) + " and started a new file. Nothing was deleted.");
					}
				}
				// The header is written only to a new or rotated file.
				if (!File.Exists(ledgerPath)) File.AppendAllText(ledgerPath, LedgerHeader + "\r\n");
				ledgerReady = true;
			} catch (Exception e) { Print("GALDALIN HTF ledger: " + e.Message); }
		}
		/// <summary>
		/// Column order that TryWriteRow must follow; changing it rotates any existing file on the
		/// next open.
		/// </summary>
		const string LedgerHeader = "SignalTime,Direction,EntryPrice,StopPrice,TargetPrice,R,Outcome,BarsInTrade,MFE_R,MAE_R,FvgSizeAtr,StopMode,Engine,SignalId,RunId,Model,ExitPrice,Approx";

		/// <summary>
		/// Fonts built once at DataLoaded from the text size setting.
		/// </summary>
		NinjaTrader.Gui.Tools.SimpleFont fontMain, fontSmall;
		TimeZoneInfo nyTz, ukTz;
		/// <summary>
		/// ledgerReady stays false until LedgerOpen succeeds, so every flush attempt tries to open
		/// the file again.
		/// </summary>
		string ledgerPath; bool ledgerReady;

		// finished signals waiting for their ledger row
		readonly List<Sig> ledgerQ = new List<Sig>();

		// ====================== published outputs ===========================
		[Browsable(false), XmlIgnore] public Series<double> SigDir { get { return sigDirS; } }
		/// <summary>
		/// Read-only views of the per-bar slot series; zero means no signal on that bar.
		/// </summary>
		[Browsable(false), XmlIgnore] public Series<double> SigEntry { get { return sigEntryS; } }
		[Browsable(false), XmlIgnore] public Series<double> SigStop { get { return sigStopS; } }
		[Browsable(false), XmlIgnore] public Series<double> SigTarget { get { return sigTargetS; } }
		[Browsable(false), XmlIgnore] public Series<double> Sig2Dir { get { return sig2DirS; } }
		[Browsable(false), XmlIgnore] public Series<double> Sig2Entry { get { return sig2EntryS; } }
		[Browsable(false), XmlIgnore] public Series<double> Sig2Stop { get { return sig2StopS; } }
		[Browsable(false), XmlIgnore] public Series<double> Sig2Target { get { return sig2TargetS; } }
		[Browsable(false), XmlIgnore] public Series<double> SigCount { get { return sigCountS; } }
		[Browsable(false), XmlIgnore] public Series<double> SigBos { get { return sigBosS; } }
		[Browsable(false), XmlIgnore] public Series<double> Sig2Bos { get { return sig2BosS; } }
		[Browsable(false), XmlIgnore] public Series<double> SigId { get { return sigIdS; } }
		[Browsable(false), XmlIgnore] public Series<double> Sig2Id { get { return sig2IdS; } }
		[Browsable(false), XmlIgnore] public Series<double> SigEngine { get { return sigEngS; } }
		[Browsable(false), XmlIgnore] public Series<double> Sig2Engine { get { return sig2EngS; } }
		/// <summary>
		/// When set, the indicator skips the signal arrows, context drawing and printed summaries.
		/// </summary>
		[Browsable(false), XmlIgnore] public bool HostQuiet { get; set; }
		/// <summary>
		/// LiveStage is the card trade's breakeven stage; LiveFlat is 1 inside the flat window.
		/// </summary>
		[Browsable(false), XmlIgnore] public Series<double> LiveStage { get { return liveStageS; } }
		[Browsable(false), XmlIgnore] public Series<double> LiveFlat { get { return liveFlatS; } }

		// ====================== inputs ====================================
		[NinjaScriptProperty] [Range(2, 50)]
		[Display(Name = "Swing sensitivity", Order = 1, GroupName = "1 · Structure")]
		public int SwingLen
		{ get; set; }

		/// <summary>
		/// Also chooses between close and wick for structure breaks.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Break must CLOSE beyond the level", Order = 2, GroupName = "1 · Structure")]
		public bool UseClose
		{ get; set; }

		/// <summary>
		/// Minutes of the added gap series, floored at the chart period in Configure.
		/// </summary>
		[NinjaScriptProperty] [Range(1, 1440)]
		[Display(Name = "Higher timeframe (minutes)", Order = 1, GroupName = "2 · Higher-timeframe gaps")]
		public int HtfTf
		{ get; set; }

		/// <summary>
		/// Measured against the HTF series' own ATR; 0 accepts any positive gap.
		/// </summary>
		[NinjaScriptProperty] [Range(0.0, 20.0)]
		[Display(Name = "Minimum gap size (x ATR of that timeframe)", Order = 2, GroupName = "2 · Higher-timeframe gaps")]
		public double HtfMinAtr
		{ get; set; }

		/// <summary>
		/// Measured against the chart ATR; 0 disables the guard.
		/// </summary>
		[NinjaScriptProperty] [Range(0.0, 50.0)]
		[Display(Name = "Maximum gap size (x chart ATR, 0 = no limit)", Order = 3, GroupName = "2 · Higher-timeframe gaps")]
		public double HtfMaxAtr
		{ get; set; }

		[NinjaScriptProperty] [Range(1, 200)]
		[Display(Name = "ATR length", Order = 4, GroupName = "2 · Higher-timeframe gaps")]
		public int AtrLen
		{ get; set; }

		/// <summary>
		/// Limit on HTF setups armed together; extra ones drop the oldest.
		/// </summary>
		[NinjaScriptProperty] [Range(1, 20)]
		[Display(Name = "Max setups armed at once", Order = 5, GroupName = "2 · Higher-timeframe gaps")]
		public int MaxHtfSignals
		{ get; set; }

		/// <summary>
		/// Setups older than this many bars after arming are dropped.
		/// </summary>
		[NinjaScriptProperty] [Range(1, 500)]
		[Display(Name = "Give up after (candles)", Order = 6, GroupName = "2 · Higher-timeframe gaps")]
		public int SetupExpiry
		{ get; set; }

		/// <summary>
		/// Sets the entry level: 60 on a 100-110 bull gap gives 106.
		/// </summary>
		[NinjaScriptProperty] [Range(1.0, 99.0)]
		[Display(Name = "Entry level (% of gap height from its far edge)", Order = 7, GroupName = "2 · Higher-timeframe gaps")]
		public double HtfRetracePct
		{ get; set; }

		/// <summary>
		/// First touch enters on any bar reaching the level after arming; confirmation needs a tag
		/// and then a close back beyond it.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Entry trigger", Description="Confirmation close: history matches live. First touch: history is bar-close only unless Tick Replay is enabled.", Order = 8, GroupName = "2 · Higher-timeframe gaps")]
		public GaldalinHtfEntry HtfEntryMode
		{ get; set; }

		/// <summary>
		/// Setups against the gate bias are dropped; a gate bias of 0 never blocks.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Only trade WITH the higher-timeframe bias", Order = 9, GroupName = "2 · Higher-timeframe gaps")]
		public bool UseBiasGate
		{ get; set; }

		[NinjaScriptProperty] [Range(1, 1440)]
		[Display(Name = "  bias timeframe (minutes)", Order = 10, GroupName = "2 · Higher-timeframe gaps")]
		public int BiasGateTf
		{ get; set; }

		[NinjaScriptProperty] [Range(5, 200)]
		[Display(Name = "  bias EMA length", Order = 11, GroupName = "2 · Higher-timeframe gaps")]
		public int BiasGateEma
		{ get; set; }

		/// <summary>
		/// The target is entry plus this multiple of the stop distance.
		/// </summary>
		[NinjaScriptProperty] [Range(0.5, 10.0)]
		[Display(Name = "Target (risk : reward)", Order = 1, GroupName = "3 · Risk")]
		public double TpRunR
		{ get; set; }

		/// <summary>
		/// Stops closer than this are skipped, and the value also sizes the panel when no trade is
		/// live.
		/// </summary>
		[NinjaScriptProperty] [Range(0, 10000)]
		[Display(Name = "Minimum stop distance (ticks, 0 = off)", Order = 2, GroupName = "3 · Risk")]
		public int MinRTicks
		{ get; set; }

		/// <summary>
		/// Uses the weak, strong, previous-strong and day/week levels.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Skip a signal if a level sits before its target", Order = 3, GroupName = "3 · Risk")]
		public bool UseStructFilter
		{ get; set; }

		/// <summary>
		/// Stops move to entry after a close beyond the setup's push extreme.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Breakeven on structure close", Order = 4, GroupName = "3 · Risk")]
		public bool RunBE
		{ get; set; }

		[NinjaScriptProperty] [Range(0.0, 5.0)]
		[Display(Name = "Risk % of account (panel sizing only)", Order = 5, GroupName = "3 · Risk")]
		public double RiskPct
		{ get; set; }

		/// <summary>
		/// Zero hides the panel size row.
		/// </summary>
		[NinjaScriptProperty] [Range(0, 1000000000)]
		[Display(Name = "  account size, for that row (0 = off)", Order = 6, GroupName = "3 · Risk")]
		public double AccountSize
		{ get; set; }

		/// <summary>
		/// Stop and Target settle the bar without data; M1 reads the minute series and falls back
		/// to the stop.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "One bar hits stop AND target", Order = 7, GroupName = "3 · Risk")]
		public GaldalinHtfSameBar SameBar
		{ get; set; }

		/// <summary>
		/// Exits at the next open after this many bars past the entry bar.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Simulate the strategy's time exit", Order = 8, GroupName = "3 · Risk")]
		public bool TimeExit
		{ get; set; }

		[NinjaScriptProperty] [Range(5, 1000)]
		[Display(Name = "  after (bars from the fill)", Order = 9, GroupName = "3 · Risk")]
		public int TimeExitBars
		{ get; set; }

		/// <summary>
		/// Blocks new entries after the deadline and closes open trades at the next open.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Go flat by a set time", Order = 1, GroupName = "4 · Session")]
		public bool UseFlat
		{ get; set; }

		[NinjaScriptProperty] [Range(0, 23)]
		[Display(Name = "  flat at hour (New York)", Order = 2, GroupName = "4 · Session")]
		public int FlatHourNy
		{ get; set; }

		[NinjaScriptProperty] [Range(0, 59)]
		[Display(Name = "  minute", Order = 3, GroupName = "4 · Session")]
		public int FlatMinuteNy
		{ get; set; }

		/// <summary>
		/// Session hours are in whole hours of the bar open.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Only signal inside a session window", Order = 4, GroupName = "4 · Session")]
		public bool UseSession
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "  hours are in this timezone", Order = 5, GroupName = "4 · Session")]
		public GaldalinHtfSessTz SessionTz
		{ get; set; }

		/// <summary>
		/// Equal start and end means no restriction; start after end wraps midnight.
		/// </summary>
		[NinjaScriptProperty] [Range(0, 23)]
		[Display(Name = "  session start hour (0-23)", Order = 6, GroupName = "4 · Session")]
		public int SessionStart
		{ get; set; }

		[NinjaScriptProperty] [Range(0, 23)]
		[Display(Name = "  session end hour (0-23)", Order = 7, GroupName = "4 · Session")]
		public int SessionEnd
		{ get; set; }

		/// <summary>
		/// Turning frames off keeps setups but skips drawing and overlap rules.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Draw the higher-timeframe gap frames", Order = 1, GroupName = "5 · Frames")]
		public bool ShowHtfFrames
		{ get; set; }

		/// <summary>
		/// Zero keeps no frames.
		/// </summary>
		[NinjaScriptProperty] [Range(0, 50)]
		[Display(Name = "  how many to keep on screen", Order = 2, GroupName = "5 · Frames")]
		public int HtfMax
		{ get; set; }

		/// <summary>
		/// Decides which frame survives an overlap.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "  when two overlap, keep the", Order = 3, GroupName = "5 · Frames")]
		public GaldalinHtfKeep HtfKeep
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "  show the 50% line inside each gap", Order = 4, GroupName = "5 · Frames")]
		public bool ShowHtfMid
		{ get; set; }

		/// <summary>
		/// Zero never retires by age.
		/// </summary>
		[NinjaScriptProperty] [Range(0, 5000)]
		[Display(Name = "  retire unmitigated gaps after (candles, 0 = never)", Order = 5, GroupName = "5 · Frames")]
		public int HtfMaxAge
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Draw entry / stop / target lines", Order = 1, GroupName = "6 · Display")]
		public bool ShowLevels
		{ get; set; }

		/// <summary>
		/// Off removes finished signals' drawings at once.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Keep past-trade levels on chart (review)", Order = 2, GroupName = "6 · Display")]
		public bool KeepLevels
		{ get; set; }

		/// <summary>
		/// Finished signals beyond this count are removed with their drawings.
		/// </summary>
		[Range(0, 50)]
		[Display(Name = "  past signals kept on the chart", Order = 3, GroupName = "6 · Display")]
		public int SignalKeep
		{ get; set; }

		[Display(Name = "  shade the risk and reward", Order = 4, GroupName = "6 · Display")]
		public bool ShadeRisk
		{ get; set; }

		[Display(Name = "  tag the result when a signal finishes", Order = 5, GroupName = "6 · Display")]
		public bool ShowOutcome
		{ get; set; }

		/// <summary>
		/// Open trade lines reach at least this far past the entry bar.
		/// </summary>
		[NinjaScriptProperty] [Range(5, 200)]
		[Display(Name = "Minimum length of the level lines (candles)", Order = 6, GroupName = "6 · Display")]
		public int LvlBars
		{ get; set; }

		/// <summary>
		/// Horizontal gap between entry, stop and target tags.
		/// </summary>
		[NinjaScriptProperty] [Range(0, 30)]
		[Display(Name = "  stagger between tags (candles)", Order = 7, GroupName = "6 · Display")]
		public int LvlStagger
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Text size (all labels)", Order = 8, GroupName = "6 · Display")]
		public GaldalinHtfTextSize TxtSize
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Stop price tags overlapping", Order = 9, GroupName = "6 · Display")]
		public GaldalinHtfTagFix TagFix
		{ get; set; }

		/// <summary>
		/// Signals with entries closer than this many ATRs are placed in separate lanes.
		/// </summary>
		[NinjaScriptProperty] [Range(0.1, 2.0)]
		[Display(Name = "  how far apart to hold them (x ATR)", Order = 10, GroupName = "6 · Display")]
		public double TagGap
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Show the status panel", Order = 1, GroupName = "7 · Panel")]
		public bool ShowPanel
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "  include the bias rows", Order = 2, GroupName = "7 · Panel")]
		public bool ShowBias
		{ get; set; }

		[NinjaScriptProperty] [Range(1, 1440)]
		[Display(Name = "  timeframe 1 (minutes)", Order = 3, GroupName = "7 · Panel")]
		public int BiasTf1
		{ get; set; }

		[NinjaScriptProperty] [Range(1, 1440)]
		[Display(Name = "  timeframe 2 (minutes)", Order = 4, GroupName = "7 · Panel")]
		public int BiasTf2
		{ get; set; }

		[NinjaScriptProperty] [Range(1, 1440)]
		[Display(Name = "  timeframe 3 (minutes)", Order = 5, GroupName = "7 · Panel")]
		public int BiasTf3
		{ get; set; }

		[NinjaScriptProperty] [Range(5, 200)]
		[Display(Name = "  panel bias EMA length", Order = 6, GroupName = "7 · Panel")]
		public int BiasEma
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Panel position", Order = 7, GroupName = "7 · Panel")]
		public GaldalinHtfPanelPos PanelPos
		{ get; set; }

		/// <summary>
		/// Alerts fire only on realtime bars.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Fire an alert on every signal", Order = 1, GroupName = "8 · Alerts")]
		public bool AlertOn
		{ get; set; }

		/// <summary>
		/// File name inside the platform's sounds folder.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "  sound file (in NinjaTrader\\sounds)", Order = 2, GroupName = "8 · Alerts")]
		public string AlertSound
		{ get; set; }

		/// <summary>
		/// Seconds before the same alert id can fire again.
		/// </summary>
		[NinjaScriptProperty] [Range(0, 3600)]
		[Display(Name = "  re-arm after (seconds)", Order = 3, GroupName = "8 · Alerts")]
		public int AlertRearmSec
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "Also send to Telegram", Order = 4, GroupName = "8 · Alerts")]
		public bool TelegramOn
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "  bot token", Order = 5, GroupName = "8 · Alerts")]
		public string TelegramBotToken
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "  chat id", Order = 6, GroupName = "8 · Alerts")]
		public string TelegramChatId
		{ get; set; }

		[XmlIgnore]
		[Display(Name = "Up (pastel blue)", Order = 1, GroupName = "9 · Colours")]
		public System.Windows.Media.Brush CBull
		{ get; set; }
		/// <summary>
		/// String forms of the brushes for saved settings, since brushes are not serialised
		/// directly.
		/// </summary>
		[Browsable(false)] public string CBullSerializable { get { return Serialize.BrushToString(CBull); } set { CBull = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name = "Down (off-white)", Order = 2, GroupName = "9 · Colours")]
		public System.Windows.Media.Brush CBear
		{ get; set; }
		[Browsable(false)] public string CBearSerializable { get { return Serialize.BrushToString(CBear); } set { CBear = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name = "Bearish zones (slate)", Order = 3, GroupName = "9 · Colours")]
		public System.Windows.Media.Brush CBearZone
		{ get; set; }
		[Browsable(false)] public string CBearZoneSerializable { get { return Serialize.BrushToString(CBearZone); } set { CBearZone = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name = "Target / reward", Order = 4, GroupName = "9 · Colours")]
		public System.Windows.Media.Brush CTarget
		{ get; set; }
		[Browsable(false)] public string CTargetSerializable { get { return Serialize.BrushToString(CTarget); } set { CTarget = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name = "Structure & levels (neutral)", Order = 4, GroupName = "9 · Colours")]
		public System.Windows.Media.Brush CStruct
		{ get; set; }
		[Browsable(false)] public string CStructSerializable { get { return Serialize.BrushToString(CStruct); } set { CStruct = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name = "Stop level", Order = 5, GroupName = "9 · Colours")]
		public System.Windows.Media.Brush CStopLvl
		{ get; set; }
		[Browsable(false)] public string CStopLvlSerializable { get { return Serialize.BrushToString(CStopLvl); } set { CStopLvl = Serialize.StringToBrush(value); } }

		[XmlIgnore]
		[Display(Name = "Panel title", Order = 6, GroupName = "9 · Colours")]
		public System.Windows.Media.Brush CTitle
		{ get; set; }
		[Browsable(false)] public string CTitleSerializable { get { return Serialize.BrushToString(CTitle); } set { CTitle = Serialize.StringToBrush(value); } }

		/// <summary>
		/// Off writes no rows and opens no file.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "Write the forward-test ledger", Order = 1, GroupName = "10 · Forward test")]
		public bool LedgerOn
		{ get; set; }

		/// <summary>
		/// Signals before this time are not written.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "  count signals from (date)", Order = 2, GroupName = "10 · Forward test")]
		public DateTime LedgerStart
		{ get; set; }

		[NinjaScriptProperty]
		[Display(Name = "  ledger name", Order = 3, GroupName = "10 · Forward test")]
		public string LedgerName
		{ get; set; }

		/// <summary>
		/// Without this only signals born in real time are written.
		/// </summary>
		[NinjaScriptProperty]
		[Display(Name = "  also write on historical bars (backtests)", Order = 4, GroupName = "10 · Forward test")]
		public bool LedgerHistorical
		{ get; set; }


		[Display(Name = "Show resting liquidity shelves (equal H/L)", Order = 1, GroupName = "11 · Chart context")]
		public bool ShowShelves
		{ get; set; }

		/// <summary>
		/// Pools need this many equal touches before they are drawn as shelves.
		/// </summary>
		[Range(2, 5)]
		[Display(Name = "  minimum equal touches to draw", Order = 2, GroupName = "11 · Chart context")]
		public int ShelfMinCnt
		{ get; set; }

		/// <summary>
		/// Tolerance in ATRs for merging swing points into one pool.
		/// </summary>
		[Range(0.0, 2.0)]
		[Display(Name = "  equal high/low tolerance (x ATR)", Order = 3, GroupName = "11 · Chart context")]
		public double SweepEqTol
		{ get; set; }

		/// <summary>
		/// Pools older than this many bars are removed.
		/// </summary>
		[Range(10, 1000)]
		[Display(Name = "  shelves stay live for (candles)", Order = 4, GroupName = "11 · Chart context")]
		public int SweepMaxAge
		{ get; set; }

		[Display(Name = "Show strong supply / demand zones", Order = 5, GroupName = "11 · Chart context")]
		public bool ShowSd
		{ get; set; }

		[Display(Name = "  only displacement-backed (strong) zones", Order = 6, GroupName = "11 · Chart context")]
		public bool SdStrong
		{ get; set; }

		[Range(0.0, 20.0)]
		[Display(Name = "  displacement gap at least (x ATR)", Order = 7, GroupName = "11 · Chart context")]
		public double SdMinGapAtr
		{ get; set; }

		[Display(Name = "  when a zone breaks", Order = 8, GroupName = "11 · Chart context")]
		public GaldalinHtfSdBroken SdBroken
		{ get; set; }

		[Display(Name = "Show key levels", Order = 9, GroupName = "11 · Chart context")]
		public bool ShowKeyLvls
		{ get; set; }

		[Display(Name = "  previous day high / low (PDH / PDL)", Order = 10, GroupName = "11 · Chart context")]
		public bool ShowPD
		{ get; set; }

		[Display(Name = "  previous week high / low (PWH / PWL)", Order = 11, GroupName = "11 · Chart context")]
		public bool ShowPW
		{ get; set; }

		[Display(Name = "  midnight open (00:00 New York)", Order = 12, GroupName = "11 · Chart context")]
		public bool ShowMid
		{ get; set; }

		[Display(Name = "  New York AM open (08:30 New York)", Order = 13, GroupName = "11 · Chart context")]
		public bool ShowNyO
		{ get; set; }

		[Display(Name = "Show equilibrium (50% of the dealing range)", Order = 14, GroupName = "11 · Chart context")]
		public bool ShowEq
		{ get; set; }

		[Display(Name = "Show ChoCH / BOS labels", Order = 15, GroupName = "11 · Chart context")]
		public bool ShowStruct
		{ get; set; }

		/// <summary>
		/// Extra labels beyond the newest ChoCH and BOS.
		/// </summary>
		[Range(0, 50)]
		[Display(Name = "  past ChoCH / BOS labels kept (0 = current leg only)", Order = 16, GroupName = "11 · Chart context")]
		public int StructKeep
		{ get; set; }

		[Display(Name = "Show strong high / low levels", Order = 17, GroupName = "11 · Chart context")]
		public bool ShowStrong
		{ get; set; }

		[Display(Name = "Reveal previous strong levels on approach", Order = 18, GroupName = "11 · Chart context")]
		public bool ShowPrevStrong
		{ get; set; }

		[Display(Name = "Show the weak level (the target)", Order = 19, GroupName = "11 · Chart context")]
		public bool ShowWeak
		{ get; set; }

		/// <summary>
		/// Zero turns off the cover check.
		/// </summary>
		[Range(0, 100)]
		[Display(Name = "Hide S/D covered by a breaker or HTF frame by this % (0 = off)", Order = 20, GroupName = "11 · Chart context")]
		public int DeclutterPct
		{ get; set; }

		[Display(Name = "  hide it completely (off = draw it as an outline)", Order = 21, GroupName = "11 · Chart context")]
		public bool HideOverlap
		{ get; set; }

	// ====================================================================
	//  fields
	// ====================================================================
	int S_DAY = -1, S_WEEK = -1, S_B1 = -1, S_B2 = -1, S_B3 = -1, S_GATE = -1, S_M1 = -1, S_HTF = -1;
	/// <summary>
	/// Last completed bar per added series, keyed by series index; filled by CacheCompleted.
	/// </summary>
	readonly Dictionary<int, CompletedBar> completed = new Dictionary<int, CompletedBar>();
	DateTime previousFlatTime = DateTime.MinValue;	// last evaluated NY time for the deadline-crossing test
	/// <summary>
	/// New per instance; names the ledger file and pairs with SignalId as the row key.
	/// </summary>
	readonly string auditRunId = Guid.NewGuid().ToString("N");

	// ---- structure
	double lastSH = double.NaN, lastSL = double.NaN, prevSH = double.NaN, prevSL = double.NaN;
	/// <summary>
	/// Bar indices of the last swings; -1 before any pivot.
	/// </summary>
	int lastSHbar = -1, lastSLbar = -1;
	double strongHi = double.NaN, strongLo = double.NaN;
	/// <summary>
	/// Minted bars remember which swing last became a strong level, so it is minted only once.
	/// </summary>
	int strongHiBar = -1, strongLoBar = -1, mintedHiBar = -1, mintedLoBar = -1;

	// ---- chart context
	readonly List<PrevStrong> arLo = new List<PrevStrong>(), arHi = new List<PrevStrong>();
	/// <summary>
	/// Swing bar of the drawn weak line, or -1 when none is drawn.
	/// </summary>
	int weakDrawn = -1;
	readonly List<Pool>   lowPool = new List<Pool>(), hiPool = new List<Pool>();
	readonly List<SdZone> sd = new List<SdZone>(), breakers = new List<SdZone>();
	/// <summary>
	/// Bars of the last order blocks used, to avoid duplicate zones.
	/// </summary>
	int lastSdUpBar = -1, lastSdDnBar = -1;
	readonly List<StructMark> structMarks = new List<StructMark>();
	/// <summary>
	/// Previous-strong tags currently on the chart.
	/// </summary>
	readonly HashSet<string> prevDrawn = new HashSet<string>();
	double midOpen = double.NaN, nyAmOpen = double.NaN;
	/// <summary>
	/// Day and week keys plus their first bars; -1 until the first bar.
	/// </summary>
	int dayStartBar = -1, wkStartBar = -1, nyDatePrev = -1, nyWeekPrev = -1;
	readonly List<string> klTags = new List<string>(), shelfTags = new List<string>();
	readonly List<Setup> setups = new List<Setup>();
	readonly List<Sig>   sigs   = new List<Sig>();
	/// <summary>
	/// Entry bar of the live card trade; -1 when none.
	/// </summary>
	int liveBar = -1;
	/// <summary>
	/// HTF gaps waiting for the next primary bar.
	/// </summary>
	readonly List<HtfCand> htfQueue = new List<HtfCand>();
	readonly List<HtfZone> htfZones = new List<HtfZone>();
	double weakPx = double.NaN;
	double liveEntry = double.NaN, liveStop = double.NaN, liveTarget = double.NaN, liveBos = double.NaN;

	// ====================================================================
	//  inner types
	// ====================================================================
	class PrevStrong { public double Px; public int Bar; public bool Plus, Drawn; public string Tag; }
	/// <summary>
	/// Px is the pool level, Bar its newest touch and Cnt the number of merged swings.
	/// </summary>
	class Pool       { public double Px; public int Bar, Cnt; }
	/// <summary>
	/// Dir 1 is demand and -1 supply; ObBar is the order-block bar, Born the bar the zone was found
	/// and BrBar the bar it broke.
	/// </summary>
	class SdZone     { public double Top, Bot; public int Dir, ObBar; public bool Breaker, Tested; public int Born, BrBar; public string Tag; }
	class KeyLvl     { public double Px; public string Txt; public System.Windows.Media.Brush C; public int FromBar; }
	class StructMark { public string Tag; public int Bar; public bool Choch; }

	/// <summary>
	/// An armed gap waiting for its entry trigger.
	/// </summary>
	class Setup
	{
		/// <summary>
		/// Dir is 1 for a bull gap and -1 for a bear gap.
		/// </summary>
		public int Dir;
		/// <summary>
		/// Mid is the entry level rather than always the gap midpoint; Push is the best extreme
		/// since arming.
		/// </summary>
		public double Top, Bot, Mid, Anchor, Push;
		/// <summary>
		/// GapBar and ChochBar feed the grade; ArmBar starts the expiry count.
		/// </summary>
		public int GapBar, ArmBar, ChochBar, Left;
		/// <summary>
		/// True once a wick has reached Mid after arming.
		/// </summary>
		public bool Tag;
		public string ZoneTag;
		public bool Htf, Touch;	// HTF-origin, and whether the entry is the first-touch rule
	}
	/// <summary>
	/// Raw gap from ScanHtf before it becomes a frame or setup.
	/// </summary>
	class HtfCand { public double Top, Bot; public int Dir; }
	/// <summary>
	/// Born is the chart bar it was drawn; Left is its left edge bar.
	/// </summary>
	class HtfZone { public double Top, Bot; public int Dir, Born, Left; public string Tag; }

	// one per finished-or-live signal
	class Sig
	{
		/// <summary>
		/// OriginRealtime decides ledger eligibility; Written marks the row as stored.
		/// </summary>
		public bool OriginRealtime, Written;
		public int Dir, Bar, Seq;
		public double Entry, Sl, Tp;
		public bool Done; public string Outcome = "";
		/// <summary>
		/// -1 until the trade finishes.
		/// </summary>
		public int DoneBar = -1;
		public string Tag;
		public double R;
		public bool Htf;
		public int Stage;                 // BE snapshot (passive)
		public double Bos = double.NaN;   // structure level set at SL->BE
		public DateTime Time;			// for the forward-test ledger's SignalTime column
		public double SpreadAtSignal;     // may be 0/unavailable
		public bool Ledgered;
		public double MfeR, MaeR;         // best favourable / worst adverse, in R
		public double GapAtr;             // gap height / ATR at the signal bar
		public bool Retired;              // visuals removed, R still resolving
		public int PendExit;              // 0 none, 1 TIME, 2 EOD
		public bool Queued;               // waiting for its ledger row
		public int LedgerTries, LedgerNextBar;
		public double ExitPx = double.NaN;// price the trade finished at
		public string Approx = "";        // assumed-stop / assumed-target / M1-<reason>
	}

	// ---- cached values of a completed bar on an added series
	class CompletedBar
	{
		/// <summary>
		/// Bias and Ready come from the EMA comparison and the bar count.
		/// </summary>
		public double High, Low; public int Bias; public bool Ready;
	}
}
}

// ============================================================================
//  inputs - outside any namespace, as the platform keeps an indicator's enums
// ============================================================================
public enum GaldalinHtfSameBar { Stop, Target, M1 }
/// <summary>
/// Chooses how the entry trigger is read.
/// </summary>
public enum GaldalinHtfEntry { ConfirmationClose, FirstTouch }
/// <summary>
/// Chooses the clock used for session hours.
/// </summary>
public enum GaldalinHtfSessTz { NewYork, London, Utc, Platform }	// Platform: the platform's own clock
/// <summary>
/// Chooses the overlap rule for frames.
/// </summary>
public enum GaldalinHtfKeep { Newer, Larger, Both }
/// <summary>
/// Chooses what happens to broken supply/demand zones.
/// </summary>
public enum GaldalinHtfSdBroken { KeepAsBreaker, LeaveOnChart, Remove }
/// <summary>
/// Maps to font sizes 8 through 16.
/// </summary>
public enum GaldalinHtfTextSize { Tiny, Small, Normal, Large, ExtraLarge }
/// <summary>
/// On spreads close tags into lanes.
/// </summary>
public enum GaldalinHtfTagFix { On, Off }
/// <summary>
/// Corner used for the panel.
/// </summary>
public enum GaldalinHtfPanelPos { TopLeft, TopRight, BottomLeft, BottomRight }
