// One test for each job of the indicator (../shared/JOBS.md), each through PFXHTF as the stand-in chart runs it.
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

/// <summary>
/// Each test runs PFXHTF through Session over a Tape and checks the chart's prints, alerts, objects
/// by tag, panel text, published series or ledger rows.
/// </summary>
public class JobTests
{
	/// <summary>
	/// An absolute primary-bar index, since Series.GetValueAt counts from the first bar rather than
	/// back from the current one.
	/// </summary>
	const int EntryBar = 455;	// the 01:21 bar of Tape.Gap().Entry()

	[Fact]
	public void Loads_on_a_minute_chart_with_its_eight_series_and_refuses_other_bars()
	{
		var x = new PFXHTF();
		// Read on a fresh instance: the Indicator constructor has already run SetDefaults, so
		// these are the input defaults.
		Assert.Equal(new object[] { 15, 0.65, GaldalinHtfEntry.ConfirmationClose, GaldalinHtfSameBar.Stop, "test1", new DateTime(2026, 9, 8) },
			new object[] { x.HtfTf, x.HtfMinAtr, x.HtfEntryMode, x.SameBar, x.LedgerName, x.LedgerStart });
		Session s = Session.Of(Tape.Gap());
		Assert.Equal("GALDALIN HTF 1.03: 8 added series bias3 htf", s.Chart.Output[0]);
		// Skip(1) leaves out the chart's own series at index 0; the added series follow in
		// AddDataSeries order, each printed as "Value Type" by BarsPeriod.ToString.
		Assert.Equal("1 Day,1 Week,15 Minute,60 Minute,240 Minute,1 Minute,1 Minute,15 Minute",
			string.Join(",", s.X.BarsArray.Skip(1).Select(b => b.BarsPeriod)));

		var day = new Chart(BarsPeriodType.Day, 1, "ES", 0.25, 50);
		// On a Day chart the indicator throws; Chart.Call stores the message in Error and prints a
		// single "has stopped" line, so Output holds only that.
		day.Run(new PFXHTF(), Tape.Gap().Bars);
		Assert.Equal("GALDALIN requires minute bars.", day.Error);
		Assert.Contains("GALDALIN requires minute bars.", day.Output.Single());
	}

	[Fact]
	public void Colour_inputs_come_back_from_their_serializable_strings()
	{
		var x = new PFXHTF();
		Assert.Equal("#FF6FA8DC", x.CBullSerializable);
		// Setting the string parses #AARRGGBB into a brush; reading it back formats the same
		// colour, alpha included.
		x.CTargetSerializable = "#80102030";
		Color c = ((SolidColorBrush)x.CTarget).Color;
		Assert.Equal(new byte[] { 0x80, 0x10, 0x20, 0x30 }, new[] { c.A, c.R, c.G, c.B });
		Assert.Equal("#80102030", x.CTargetSerializable);
	}

	[Fact]
	public void A_higher_timeframe_gap_is_framed_on_the_next_chart_bar()
	{
		// With the gap tape alone nothing is framed yet; the one extra chart bar brings the frame.
		Assert.False(Session.Of(Tape.Gap()).Chart.Objects.ContainsKey("GALDALIN_H1"));
		Session s = Session.Of(Tape.Gap().Add(5016, 5016.5, 5014, 5015));
		var r = s.Chart.Objects["GALDALIN_H1"];
		Assert.Equal(new object[] { "Rectangle", 420, 5014.0, 458, 5004.0 }, new object[] { r.Kind, r.StartBar, r.StartY, r.EndBar, r.EndY });
		// The midline sits halfway: (5014 + 5004) / 2 = 5009.
		Assert.Equal(5009, s.Chart.Objects["GALDALIN_H1m"].StartY);
		Assert.Equal("15m FVG", s.Text("GALDALIN_H1t"));
	}

	[Fact]
	public void A_gap_arms_a_setup_at_its_retrace_level()
	{
		Session s = Session.Of(Tape.Gap().Add(5016, 5016.5, 5014, 5015));
		Assert.Contains("Armed      1\nNext entry 5010.00 (1.05 ATR)", s.Panel);
	}

	[Fact]
	public void A_close_back_through_the_level_signals_and_draws_the_entry()
	{
		Session s = Session.Of(Tape.Gap().Entry());
		// Risk is 5011 - 5004 = 7 points and the target lies 7.75 above entry, so 7.75 / 7 ≈
		// 1.11R.
		Assert.Contains("2026-12-14 01:21  GALDALIN HTF-B BUY ES 1m  entry 5011.00  SL 5004.00  TP 5018.75", s.Chart.Output);
		Assert.Equal("ArrowUp", s.Chart.Objects["GALDALIN_A1"].Kind);
		Assert.Equal("B HTF", s.Text("GALDALIN_A1t"));
		Assert.Equal(" ENTRY  5011.00   HTF 15m", s.Text("GALDALIN_L1Et"));
		// 7 points / 0.25 tick = 28 ticks; the target's 7.75 points give 31.
		Assert.Equal(" STOP   5004.00   28t", s.Text("GALDALIN_L1St"));
		Assert.Equal(" TARGET 5018.75   31t  ·  1.11R", s.Text("GALDALIN_L1Tt"));
		// Without a live start no alert is expected; the same tape run live raises the alert
		// checked in the last test.
		Assert.Empty(s.Chart.Alerts);
	}

	[Fact]
	public void The_signal_is_published_on_its_own_bar()
	{
		PFXHTF x = Session.Of(Tape.Gap().Entry().Chop(2, 5013)).X;
		Assert.Equal(new double[] { 1, 5011, 5004, 5018.75, 5016.5, 1, 1, 1, 0, 0, 0 }, new[] { x.SigDir, x.SigEntry, x.SigStop, x.SigTarget,
			x.SigBos, x.SigId, x.SigEngine, x.SigCount, x.Sig2Dir, x.LiveStage, x.LiveFlat }.Select(v => v.GetValueAt(EntryBar)));
		// The signal series hold their values only on the signal bar and read 0 on the next one.
		Assert.Equal(0, x.SigDir.GetValueAt(EntryBar + 1));
		// Chop(2) adds two bars after the entry, so the last calculated bar is 455 + 2 = 457,
		// stamped 01:23.
		Assert.Equal(EntryBar + 2, x.LastCalculatedBar);
		Assert.Equal(new DateTime(2026, 12, 14, 1, 23, 0), x.LastCalculatedTime);
	}

	[Fact]
	public void A_trade_ends_at_its_target_with_its_result()
	{
		Session s = Session.Of(Tape.Gap().Entry().Move(3, 5020));
		// MFE 1.43R is 10 points of favourable move over the 7-point risk.
		Assert.Contains("GALDALIN HTF: LONG TP +1.11R after 3 bars  (entry 5011.00, MFE 1.43R)", s.Chart.Output);
		Assert.Equal(" ✔ +1.11R  target   HTF 15m", s.Text("GALDALIN_L1O"));
		Assert.False(s.Chart.Objects.ContainsKey("GALDALIN_L1St"));
		// Without a live start or LedgerHistorical, historical signals stay out of the ledger.
		Assert.Empty(s.Ledger());
	}

	[Fact]
	public void A_live_signal_is_written_to_the_ledger_when_it_ends()
	{
		Session s = Session.Of(Tape.Gap().Entry().Move(3, 5020), null, 1, "2026-12-14 01:00");
		string file = Directory.GetFiles(Path.Combine(s.Dir, "GALDALIN")).Single();
		// The name carries HTF, the instrument, LedgerName, the chart period and a 32-hex run id.
		Assert.Matches("HTF_ES_test1_1m_[0-9a-f]{32}\\.csv$", file);
		string[] rows = s.Ledger();
		Assert.Equal("SignalTime,Direction,EntryPrice,StopPrice,TargetPrice,R,Outcome,BarsInTrade,MFE_R,MAE_R,FvgSizeAtr,StopMode,Engine,SignalId,RunId,Model,ExitPrice,Approx", rows[0]);
		Assert.Equal(2, rows.Length);
		// R 1.1071 = 7.75 / 7, MFE_R 1.4286 = 10 / 7, MAE_R 0.0714 = 0.5 / 7; the Approx column is
		// empty here.
		Assert.Matches("^2026.12.14 01:21,BUY,5011,5004,5018.75,1.1071,TP,3,1.4286,0.0714,[0-9.]+,GapEdge,HTF,1,[0-9a-f]{32},"
			+ "htf1.03\\|samebar=Stop\\|be=off\\|time=off\\|eod=off\\|exits=next-open,5018.75,$", rows[1]);
	}

	[Fact]
	public void The_chart_shows_structure_levels_zones_shelves_and_key_levels()
	{
		Session s = Session.Of(Tape.Swings().Chop(30, 5012));
		Assert.Equal("ChoCH", s.Text("GALDALIN_ST2t"));
		Assert.Equal("Strong Low 4989.00", s.Text("GALDALIN_SLOt"));
		Assert.Equal("Weak High 5028.00", s.Text("GALDALIN_WKt"));
		Assert.Equal("EQ 5008.50", s.Text("GALDALIN_EQt"));
		Assert.Equal("Demand · fresh", s.Text("GALDALIN_SD1t"));
		Assert.Equal("≡2", s.Text("GALDALIN_SH1t"));
		Assert.Equal("PDH·PWH 5004.00", s.Text("GALDALIN_K0t"));
		Assert.Equal("Midnight 5002.00", s.Text("GALDALIN_K2t"));
	}

	[Fact]
	public void The_panel_sums_up_bias_structure_setups_trades_and_size()
	{
		Session s = Session.Of(Tape.Gap().Add(5016, 5016.5, 5014, 5015), x => { x.AccountSize = 50000; x.PanelPos = GaldalinHtfPanelPos.TopLeft; });
		// Panel lines come in a fixed order; the Replace makes the comparison independent of line
		// endings.
		Assert.Equal("GALDALIN HTF 1.03  ES 1m\nBias 15m   -\nBias 60m   -\nBias 240m   -\nStructure  -\nArmed      1\nNext entry 5010.00 (1.05 ATR)\n"
			+ "Live       -\nLAST 8  no finished signals yet\nSize 2 (1% @ 5.00)", s.Panel.Replace("\r\n", "\n"));
		// PanelPos sets the Position of the TextFixed object tagged PFXH_PANEL.
		Assert.Equal(NinjaTrader.NinjaScript.DrawingTools.TextPosition.TopLeft, s.Chart.Objects["PFXH_PANEL"].Position);
	}

	[Fact]
	public void A_live_signal_raises_an_alert()
	{
		Session s = Session.Of(Tape.Gap().Entry(), null, 1, "2026-12-14 01:00");
		// Indicator.Alert builds this line: bar time, id, priority, message, sound path under
		// InstallDir and re-arm seconds.
		Assert.Equal("2026-12-14 01:21  PFXH_SIG_1  High  GALDALIN HTF-B BUY ES 1m  entry 5011.00  SL 5004.00  TP 5018.75  sound "
			+ Path.Combine(NinjaTrader.Core.Globals.InstallDir, "sounds", "Alert1.wav") + "  re-arm 10s", s.Chart.Alerts.Single());
	}
}
