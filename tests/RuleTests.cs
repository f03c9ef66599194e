// The rules, branches and error paths that the jobs rest on, related cases grouped.
using System;
using System.IO;
using System.Linq;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

/// <summary>
/// Each test changes inputs through Session.Of's setup action or reshapes the tape, then checks
/// prints, panel counters, drawn tags, published series or the ledger.
/// </summary>
public class RuleTests
{
	/// <summary>
	/// Passed as the live start where a test needs realtime behaviour such as ledger rows or
	/// alerts; it lies before the 01:21 entry bar.
	/// </summary>
	const string Live = "2026-12-14 01:00";
	/// <summary>
	/// The gap tape plus the bar that frames the gap and arms one setup at 5010.
	/// </summary>
	static Tape Armed() { return Tape.Gap().Add(5016, 5016.5, 5014, 5015); }
	/// <summary>
	/// Matches any BUY print for ES on a 1-minute chart; HostQuiet suppresses these prints even
	/// when a signal is published.
	/// </summary>
	static bool Signalled(Session s) { return s.Output.Contains(" BUY ES 1m"); }

	[Fact]
	public void A_gap_taller_than_HtfMaxAtr_chart_ATRs_is_skipped_not_armed()
	{
		// With HtfMaxAtr at 1 the gap still gets its frame but is counted under HTF size instead
		// of armed.
		Session s = Session.Of(Armed(), x => x.HtfMaxAtr = 1);
		Assert.Contains("Armed      0", s.Panel);
		Assert.Contains("Skipped    0 min-R, 0 level, 1 HTF size", s.Panel);
		Assert.True(s.Chart.Objects.ContainsKey("GALDALIN_H1"));
	}

	[Fact]
	public void A_close_through_the_far_edge_drops_the_setup_and_the_frame()
	{
		// The close at 5003 lies below the gap's far edge at 5004, removing both the setup and its
		// frame before any entry.
		Session s = Session.Of(Armed().Add(5015, 5015.5, 5002, 5003));
		Assert.Contains("Armed      0", s.Panel);
		Assert.False(s.Chart.Objects.ContainsKey("GALDALIN_H1"));
		Assert.False(Signalled(s));
	}

	[Fact]
	public void A_setup_expires_after_SetupExpiry_bars_and_a_frame_after_HtfMaxAge()
	{
		// Boundary case: with both limits at 5, six chop bars expire the setup and the frame,
		// while five keep them.
		Session s = Session.Of(Armed().Chop(6, 5015), x => { x.SetupExpiry = 5; x.HtfMaxAge = 5; });
		Assert.Contains("Armed      0", s.Panel);
		Assert.False(s.Chart.Objects.ContainsKey("GALDALIN_H1"));
		s = Session.Of(Armed().Chop(5, 5015), x => { x.SetupExpiry = 5; x.HtfMaxAge = 5; });
		Assert.Contains("Armed      1", s.Panel);
		Assert.True(s.Chart.Objects.ContainsKey("GALDALIN_H1"));
	}

	[Fact]
	public void First_touch_enters_on_the_touch_and_confirmation_waits_for_a_close_back_above()
	{
		// The 01:21 bar dips to 5009.5 through the 5010 level and closes at 5009.75 below it; the
		// 01:22 bar closes back above at 5011.
		Tape t = Armed().Move(4, 5012.5).Add(5012.5, 5013, 5009.5, 5009.75).Add(5009.75, 5011.5, 5009.5, 5011);
		// FirstTouch enters on the touching bar, at its close.
		Assert.Contains("01:21  GALDALIN HTF-B BUY ES 1m  entry 5009.75", Session.Of(t, x => x.HtfEntryMode = GaldalinHtfEntry.FirstTouch).Output);
		// The default ConfirmationClose waits for the close back above the level and enters one
		// bar later.
		Assert.Contains("01:22  GALDALIN HTF-C BUY ES 1m  entry 5011.00", Session.Of(t).Output);
	}

	[Fact]
	public void A_short_gap_signals_a_sell_that_ends_at_its_target()
	{
		Session s = Session.Of(Tape.Gap(false).Entry(false).Move(3, 4980));
		// The long case mirrored around 5000: 5011/5004/5018.75 become 4989/4996/4981.25.
		Assert.Contains("2026-12-14 01:21  GALDALIN HTF-B SELL ES 1m  entry 4989.00  SL 4996.00  TP 4981.25", s.Chart.Output);
		Assert.Contains("GALDALIN HTF: SHORT TP +1.11R after 3 bars  (entry 4989.00, MFE 1.43R)", s.Chart.Output);
		Assert.Equal("ArrowDown", s.Chart.Objects["GALDALIN_A1"].Kind);
	}

	/// <summary>
	/// The entry bar is at 01:21; each row gives a window in hours of the chosen zone and whether
	/// the entry falls inside it, the first row wrapping past midnight.
	/// </summary>
	[Theory]
	[InlineData(GaldalinHtfSessTz.NewYork, 22, 2, true)]
	[InlineData(GaldalinHtfSessTz.NewYork, 2, 22, false)]
	[InlineData(GaldalinHtfSessTz.London, 6, 7, true)]
	public void Entries_wait_for_the_session_window_in_its_time_zone(GaldalinHtfSessTz tz, int start, int end, bool signals)
	{
		Session s = Session.Of(Tape.Gap().Entry(), x => { x.UseSession = true; x.SessionTz = tz; x.SessionStart = start; x.SessionEnd = end; });
		Assert.Equal(signals, Signalled(s));
	}

	[Fact]
	public void An_opposing_gate_bias_drops_the_entry()
	{
		// With the bias gate on a 5-period EMA the bias opposes the long, so the entry is dropped
		// and the setup no longer counts as armed.
		Session s = Session.Of(Tape.Gap().Entry(), x => { x.UseBiasGate = true; x.BiasGateEma = 5; });
		Assert.False(Signalled(s));
		Assert.Contains("Armed      0", s.Panel);
	}

	[Fact]
	public void A_stop_too_close_is_skipped_and_host_risk_caps_and_the_fresh_gap_rule_drop_the_entry()
	{
		// 40 ticks × 0.25 = 10.00 points, more than the 7.00-point stop, so the signal is skipped
		// and counted under min-R.
		Session s = Session.Of(Tape.Gap().Entry(), x => x.MinRTicks = 40, 1, Live);
		Assert.Contains("GALDALIN: signal skipped - stop distance 7.00 is under the 40-tick minimum (10.00)", s.Chart.Output);
		Assert.Contains("Skipped    1 min-R, 0 level", s.Panel);
		// The 28-tick risk exceeds 27 ticks, and 7 points exceeds half an ATR here; these caps
		// drop the entry without a Skipped count.
		foreach (Action<PFXHTF> cap in new Action<PFXHTF>[] { x => x.MaxRiskTicks = 27, x => x.MaxRiskAtr = 0.5 }) {
			s = Session.Of(Tape.Gap().Entry(), cap);
			Assert.False(Signalled(s));
			Assert.DoesNotContain("Skipped", s.Panel);
		}
		// a close below the 5010 level before the close back above it: the gap is no longer fresh
		Tape stale = Armed().Add(5015, 5015.5, 5008, 5009).Add(5009, 5011.5, 5008.5, 5011);
		Assert.True(Signalled(Session.Of(stale)));
		Assert.False(Signalled(Session.Of(stale, x => x.RequireFreshGap = true)));
		// On the plain gap tape nothing closes below 5010 before the entry, so the fresh-gap rule
		// lets it through.
		Assert.True(Signalled(Session.Of(Tape.Gap().Entry(), x => x.RequireFreshGap = true)));
	}

	[Fact]
	public void A_level_before_the_target_skips_the_signal_with_the_structure_filter()
	{
		// The 5015 high sits between the later 5011 entry and its 5018.75 target, giving the
		// structure filter its level.
		Tape t = new Tape(new DateTime(2026, 12, 13, 17, 45, 0), 5000).Chop(200, 5000).Add(5000, 5015, 4999, 5000).Chop(219, 5000)
			.Move(15, 5020).Chop(15, 5018).Entry();
		Session s = Session.Of(t, x => x.UseStructFilter = true, 1, Live);
		Assert.Contains("GALDALIN: signal skipped - a level at 5015.00 sits before the 1.10R target at 5018.75", s.Chart.Output);
		Assert.Contains("Skipped    0 min-R, 1 level", s.Panel);
		// Without UseStructFilter the same tape signals.
		Assert.True(Signalled(Session.Of(t)));
	}

	/// <summary>
	/// The added bar reaches 5019, above the 5018.75 target, and 5003, below the 5004 stop, so
	/// SameBar decides; M1 on a 1-minute chart has no finer bars and falls back to the stop with
	/// its tag. MFE 1.14R = 8 / 7.
	/// </summary>
	[Theory]
	[InlineData(GaldalinHtfSameBar.Stop, "LONG SL -1.0R after 1 bars  (entry 5011.00, MFE 1.14R, assumed-stop)")]
	[InlineData(GaldalinHtfSameBar.Target, "LONG TP +1.11R after 1 bars  (entry 5011.00, MFE 1.14R, assumed-target)")]
	[InlineData(GaldalinHtfSameBar.M1, "LONG SL -1.0R after 1 bars  (entry 5011.00, MFE 1.14R, M1-unsupported-primary)")]
	public void A_bar_through_both_stop_and_target_is_settled_by_SameBar(GaldalinHtfSameBar rule, string result)
	{
		Session s = Session.Of(Tape.Gap().Entry().Add(5011, 5019, 5003, 5010), x => x.SameBar = rule);
		Assert.Contains("GALDALIN HTF: " + result, s.Chart.Output);
	}

	[Fact]
	public void The_M1_audit_orders_stop_and_target_by_minute_and_a_missing_minute_assumes_the_stop()
	{
		// a 2-minute chart: the 01:22 bar enters at 5011, the 01:24 bar reaches both levels
		Tape t = Tape.Gap().Entry().Add(5011, 5012, 5010.5, 5011);
		// The 2-minute bar ending 01:24 holds the 01:23 minute, which reaches 5019 first, and the
		// 01:24 minute, which then falls to 5003, so the audit books the target.
		Session s = Session.Of(t.Add(5011, 5019, 5010, 5015).Add(5015, 5016, 5003, 5005), x => x.SameBar = GaldalinHtfSameBar.M1, 2);
		Assert.Contains("GALDALIN HTF: LONG TP +1.11R after 1 bars  (entry 5011.00, MFE 1.14R)", s.Chart.Output);
		t = Tape.Gap().Entry().Add(5011, 5012, 5010.5, 5011);
		// Only the 01:24 minute exists here, so the bar's first minute is missing and the audit
		// assumes the stop.
		t.Bars.Add(new NinjaTrader.Data.Bar { Time = new DateTime(2026, 12, 14, 1, 24, 0), Open = 5011, High = 5019, Low = 5003, Close = 5005 });
		s = Session.Of(t, x => { x.SameBar = GaldalinHtfSameBar.M1; x.LedgerHistorical = true; }, 2);
		Assert.Contains("GALDALIN HTF: LONG SL -1.0R after 1 bars  (entry 5011.00, MFE 1.14R, M1-missing-first)", s.Chart.Output);
		// The exit price 5004 and the approximation tag end the ledger row.
		Assert.EndsWith(",5004,M1-missing-first", s.Ledger()[1]);
	}

	[Fact]
	public void Break_even_moves_the_stop_to_entry_after_a_close_beyond_the_structure_level()
	{
		// Bar 456 closes at 5017, past the published SigBos of 5016.5, so the stop moves to entry
		// and the next bar's 5010 low exits at 0R; Alerts[0] is the signal alert. MFE 0.93R = 6.5
		// / 7.
		Session s = Session.Of(Tape.Gap().Entry().Add(5011, 5017.5, 5010.5, 5017).Add(5017, 5017.5, 5010, 5010.5), x => x.RunBE = true, 1, Live);
		Assert.Equal(1, s.X.LiveStage.GetValueAt(456));
		Assert.Contains("PFXH_BE_1  High  GALDALIN SL>BE HTF ES 1m  stop -> 5011.00", s.Chart.Alerts[1]);
		Assert.Contains("GALDALIN HTF: LONG BE +0.0R after 2 bars  (entry 5011.00, MFE 0.93R)", s.Chart.Output);
		// The short mirror, with LedgerHistorical so the historical BE row is written with R
		// 0.0000.
		s = Session.Of(Tape.Gap(false).Entry(false).Add(4989, 4989.5, 4982.5, 4983).Add(4983, 4990, 4982.5, 4989.5), x => { x.RunBE = true; x.LedgerHistorical = true; });
		Assert.Contains("GALDALIN HTF: SHORT BE +0.0R after 2 bars  (entry 4989.00, MFE 0.93R)", s.Chart.Output);
		Assert.Contains(",0.0000,BE,", s.Ledger()[1]);
	}

	[Fact]
	public void Time_and_end_of_day_exits_fill_at_the_next_open_and_the_flat_window_blocks_entries()
	{
		Session s = Session.Of(Tape.Gap().Entry().Chop(8, 5013), x => { x.TimeExit = true; x.TimeExitBars = 5; });
		Assert.Contains("GALDALIN HTF: LONG TIME +0.43R after 7 bars  (entry 5011.00, MFE 0.86R)", s.Chart.Output);
		// A 01:23 New York flat time ends the live trade with EOD.
		s = Session.Of(Tape.Gap().Entry().Chop(4, 5013), x => { x.UseFlat = true; x.FlatHourNy = 1; x.FlatMinuteNy = 23; }, 1, Live);
		Assert.Contains("GALDALIN HTF: LONG EOD +0.71R after 3 bars  (entry 5011.00, MFE 0.86R)", s.Chart.Output);
		// Bar 457 is the 01:23 bar (455 + 2), the first with LiveFlat set.
		Assert.Equal(new double[] { 0, 1 }, new[] { s.X.LiveFlat.GetValueAt(456), s.X.LiveFlat.GetValueAt(457) });
		Assert.Contains("PFXH_FLAT  High  GALDALIN HTF EOD FLAT ES 1m  close everything, no new trades until tomorrow", s.Chart.Alerts[1]);
		// A 01:00 flat time comes before the 01:21 entry and blocks it.
		Assert.False(Signalled(Session.Of(Tape.Gap().Entry(), x => { x.UseFlat = true; x.FlatHourNy = 1; x.FlatMinuteNy = 0; })));
	}

	[Fact]
	public void Level_lines_retire_after_sixty_bars_and_finished_signals_are_pruned_to_SignalKeep()
	{
		// 61 bars after the entry retire the level lines while the trade is still live on the
		// panel.
		Session s = Session.Of(Tape.Gap().Entry().Chop(61, 5013));
		Assert.False(s.Chart.Objects.ContainsKey("GALDALIN_L1E"));
		Assert.Contains("LIVE HTF LONG", s.Panel);
		// SignalKeep 0 removes every arrow and line tag of the finished signal.
		s = Session.Of(Tape.Gap().Entry().Move(3, 5020), x => x.SignalKeep = 0);
		Assert.DoesNotContain(s.Chart.Objects.Keys, k => k.StartsWith("GALDALIN_A1") || k.StartsWith("GALDALIN_L1"));
	}

	[Theory]
	[InlineData(GaldalinHtfKeep.Newer, 6, false, true)]
	[InlineData(GaldalinHtfKeep.Larger, 6, true, false)]
	[InlineData(GaldalinHtfKeep.Both, 6, true, true)]
	[InlineData(GaldalinHtfKeep.Both, 1, false, true)]
	public void Overlapping_frames_follow_HtfKeep_and_their_count_HtfMax(GaldalinHtfKeep keep, int max, bool first, bool second)
	{
		// Second() adds an overlapping second gap: Newer keeps H2, Larger keeps H1, Both keeps
		// both, and HtfMax 1 then leaves only the newer.
		Session s = Session.Of(Tape.Gap().Second(), x => { x.HtfKeep = keep; x.HtfMax = max; });
		Assert.Equal(new[] { first, second }, new[] { "GALDALIN_H1", "GALDALIN_H2" }.Select(s.Chart.Objects.ContainsKey));
	}

	[Fact]
	public void MaxHtfSignals_caps_the_armed_setups_and_a_second_signal_on_one_bar_fills_the_second_slot()
	{
		// With the default cap only one of the two gaps is armed.
		Assert.Contains("Armed      1", Session.Of(Tape.Gap().Second()).Panel);
		// Both setups signal on bar 496; the first slot carries stop 5013, the second stop 5004
		// with id 2, and SigCount is 2.
		Session s = Session.Of(Tape.Gap().Second().Add(5025, 5025, 5009.5, 5019), x => { x.MaxHtfSignals = 2; x.SetupExpiry = 100; });
		PFXHTF x2 = s.X;
		Assert.Equal(new double[] { 2, 1, 5013, 1, 5004, 2 }, new[] { x2.SigCount, x2.SigDir, x2.SigStop, x2.Sig2Dir, x2.Sig2Stop, x2.Sig2Id }
			.Select(v => v.GetValueAt(496)));
	}

	[Fact]
	public void HostQuiet_hides_the_arrow_the_context_and_the_prints_but_still_publishes()
	{
		// HostQuiet drops the arrow, the K-tagged key levels and the prints, yet SigDir still
		// reads 1 on the entry bar.
		Session s = Session.Of(Tape.Gap().Entry(), x => x.HostQuiet = true);
		Assert.DoesNotContain(s.Chart.Objects.Keys, k => k.StartsWith("GALDALIN_A") || k.StartsWith("GALDALIN_K"));
		Assert.False(Signalled(s));
		Assert.Equal(1, s.X.SigDir.GetValueAt(455));
	}

	[Fact]
	public void The_ledger_takes_signals_from_LedgerStart_on_and_historical_ones_only_with_LedgerHistorical()
	{
		// A LedgerStart after the signal's day keeps even a live signal out.
		Assert.Empty(Session.Of(Tape.Gap().Entry().Move(3, 5020), x => x.LedgerStart = new DateTime(2026, 12, 15), 1, Live).Ledger());
		// The header plus the one historical row.
		Assert.Equal(2, Session.Of(Tape.Gap().Entry().Move(3, 5020), x => x.LedgerHistorical = true).Ledger().Length);
	}

	[Fact]
	public void A_ledger_file_with_another_header_is_moved_aside()
	{
		var x = new PFXHTF();
		// The private auditRunId names both the folder and the file the indicator will write, so
		// the old file sits at that exact path.
		string runId = (string)typeof(PFXHTF).GetField("auditRunId", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(x);
		string dir = Path.Combine(Path.GetTempPath(), "galdalin-tests", runId, "GALDALIN");
		Directory.CreateDirectory(dir);
		File.WriteAllText(Path.Combine(dir, "HTF_ES_test1_1m_" + runId + ".csv"), "Time,Dir\r\nold row\r\n");
		var chart = new Chart(NinjaTrader.Data.BarsPeriodType.Minute, 1, "ES", 0.25, 50);
		// UserDataDir is a static global; pointing it at the parent makes the indicator's GALDALIN
		// folder this one.
		NinjaTrader.Core.Globals.UserDataDir = Path.GetDirectoryName(dir);
		x.BiasGateTf = 1; x.LedgerHistorical = true;
		chart.Run(x, Tape.Gap().Entry().Move(3, 5020).Bars);
		Assert.Contains(chart.Output, l => l.Contains("used an older column set - moved to"));
		// Ordering by path length puts the new ledger, header plus one row, before the longer
		// moved-aside name.
		string[] files = Directory.GetFiles(dir).OrderBy(f => f.Length).ToArray();
		Assert.Equal(2, File.ReadAllLines(files[0]).Length);
		Assert.Equal("Time,Dir", File.ReadAllLines(files[1])[0]);
	}

	[Fact]
	public void A_failed_ledger_write_is_retried_with_back_off_and_given_up_after_ten_tries()
	{
		try {
			// A static hook shared by every instance, so the finally block restores
			// File.AppendAllText for later tests.
			PFXHTF.LedgerAppend = (path, text) => { throw new IOException("disk full"); };
			// tries on the finishing bar and 2, 4, ... 64, 64, 64, 64 bars later: the tenth 318 bars on
			Session s = Session.Of(Tape.Gap().Entry().Move(3, 5020).Chop(317, 5020), null, 1, Live);
			// Tries fall 0, 2, 6, 14, 30, 62, 126, 190, 254 and 318 bars after the finishing bar,
			// so 317 chop bars allow only nine.
			Assert.Equal(9, s.Chart.Output.Count(l => l == "GALDALIN HTF ledger: disk full - will retry"));
			s = Session.Of(Tape.Gap().Entry().Move(3, 5020).Chop(318, 5020), null, 1, Live);
			Assert.Equal(10, s.Chart.Output.Count(l => l == "GALDALIN HTF ledger: disk full - will retry"));
			Assert.StartsWith("GALDALIN HTF ledger: gave up on signal 1 after 10 failed writes - it is NOT in HTF_ES_test1_1m_", s.Chart.Output.Last());
			// This hook writes the row once, restores itself and then throws; the test expects the
			// retry to leave no duplicate row under the header.
			PFXHTF.LedgerAppend = (path, text) => { PFXHTF.LedgerAppend = File.AppendAllText; File.AppendAllText(path, text); throw new IOException("timeout"); };
			s = Session.Of(Tape.Gap().Entry().Move(3, 5020).Chop(3, 5020), null, 1, Live);
			Assert.Equal(2, s.Ledger().Length);
		}
		finally { PFXHTF.LedgerAppend = File.AppendAllText; }
	}

	[Fact]
	public void A_bar_time_repeated_at_a_daylight_saving_change_stops_the_indicator()
	{
		// The tape starts on a night when clocks fall back, so stamps repeat; the indicator stops
		// with an ambiguous-timestamp error after calculating bar 59.
		Session s = Session.Of(new Tape(new DateTime(2026, 11, 1, 0, 0, 0), 5000).Chop(100, 5000));
		Assert.StartsWith("GALDALIN ambiguous/invalid source timestamp", s.Chart.Error);
		Assert.Equal(59, s.X.LastCalculatedBar);
	}

	[Fact]
	public void A_broken_zone_becomes_a_breaker_or_is_removed_as_SdBroken_says()
	{
		// Moving to 4985 breaks the demand zone: by default it is relabelled Breaker, with
		// SdBroken Remove its drawing goes.
		Tape t = Tape.Swings().Move(6, 4985);
		Assert.Equal("Breaker", Session.Of(t).Text("GALDALIN_SD1t"));
		Assert.False(Session.Of(t, x => x.SdBroken = GaldalinHtfSdBroken.Remove).Chart.Objects.ContainsKey("GALDALIN_SD1"));
	}
}
