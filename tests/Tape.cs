// Test helpers: minute bars built bar by bar, and one run of the indicator on the stand-in chart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

class Tape
{
	public readonly List<Bar> Bars = new List<Bar>();
	DateTime time;
	double last;
	static readonly int[] Zig = { 0, 3, -1, 2, -3, 1, -2 };

	public Tape(DateTime start, double price) { time = start; last = price; }

	public Tape Add(double o, double h, double l, double c)
	{
		time = time.AddMinutes(1); last = c;
		Bars.Add(new Bar { Time = time, Open = o, High = h, Low = l, Close = c, Volume = 100 });
		return this;
	}
	/// <summary>Bars closing center - 3 .. center + 3, each reaching one point past its open and close.</summary>
	public Tape Chop(int minutes, double center)
	{
		for (int i = 0; i < minutes; i++) { double c = center + Zig[i % Zig.Length]; Add(last, Math.Max(last, c) + 1, Math.Min(last, c) - 1, c); }
		return this;
	}
	/// <summary>A straight move; the wick is longer ahead of the move, so its turns are strict pivots.</summary>
	public Tape Move(int minutes, double to)
	{
		double from = last;
		for (int i = 1; i <= minutes; i++) {
			double c = from + (to - from) * i / minutes;
			Add(last, Math.Max(last, c) + (to > from ? 1 : 0.5), Math.Min(last, c) - (to > from ? 0.5 : 1), c);
		}
		return this;
	}
	/// <summary>
	/// Sunday 17:46 to Monday 00:45 of chop round 5000, a 15-minute impulse to 5020 and a hold round
	/// 5018: on the 01:15 close a bullish 15-minute gap 5004 - 5014 (a short one, mirrored, with up false).
	/// </summary>
	public static Tape Gap(bool up = true)
	{
		int d = up ? 1 : -1;
		return new Tape(new DateTime(2026, 12, 13, 17, 45, 0), 5000).Chop(420, 5000).Move(15, 5000 + 20 * d).Chop(15, 5000 + 18 * d);
	}
	/// <summary>
	/// After the same chop, swings to 4990, 5010, 4990 again (an equal low), a break up to 5027 and a
	/// pull-back to 5012 held there.
	/// </summary>
	public static Tape Swings()
	{
		return new Tape(new DateTime(2026, 12, 13, 17, 45, 0), 5000).Chop(420, 5000)
			.Move(12, 4990).Move(12, 5010).Move(12, 4990).Move(4, 5027).Move(12, 5012);
	}
	/// <summary>
	/// On Gap(): the 01:16 bar arms the setup (entry level 5010), a drift down, and the 01:21 bar enters
	/// long at 5011, stop 5004, target 5018.75. On Gap(false) the same mirrored: short at 4989.
	/// </summary>
	public Tape Entry(bool up = true)
	{
		return Mirror(up, 5016, 5016.5, 5014, 5015).Move(4, up ? 5012.5 : 4987.5).Mirror(up, 5012.5, 5013, 5009.5, 5011);
	}
	Tape Mirror(bool up, double o, double h, double l, double c)
	{ return up ? Add(o, h, l, c) : Add(10000 - o, 10000 - l, 10000 - h, 10000 - c); }
	/// <summary>
	/// On Gap(): a quiet 15-minute bar inside the gap (5011 - 5013), an impulse to 5030 and a hold round
	/// 5026: on the 02:00 close a second gap 5013 - 5022, overlapping the first; the 02:01 bar arms it.
	/// </summary>
	public Tape Second()
	{
		for (int i = 0; i < 15; i++) Add(5012.5, 5013, 5011, 5012);
		return Move(15, 5030).Chop(15, 5026).Add(5026, 5026.5, 5024, 5025);
	}
}

class Session
{
	public readonly PFXHTF X = new PFXHTF();
	public Chart Chart;
	public readonly string Dir = Path.Combine(Path.GetTempPath(), "galdalin-tests", Guid.NewGuid().ToString("N"));

	/// <summary>A 1-minute ES chart in New York time, the gate on 1-minute bars so it is ready by Monday.</summary>
	public static Session Of(Tape tape, Action<PFXHTF> set = null, int minutes = 1, string live = null)
	{
		var s = new Session();
		s.X.BiasGateTf = 1;
		if (set != null) set(s.X);
		NinjaTrader.Core.Globals.UserDataDir = s.Dir;
		NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
		s.Chart = new Chart(BarsPeriodType.Minute, minutes, "ES", 0.25, 50);
		if (live != null) s.Chart.LiveFrom = DateTime.Parse(live);
		s.Chart.Run(s.X, tape.Bars);
		return s;
	}

	public string Output { get { return string.Join("\n", Chart.Output); } }
	public string Panel { get { return Chart.Objects["PFXH_PANEL"].Text; } }
	public string Text(string tag) { return Chart.Objects.ContainsKey(tag) ? Chart.Objects[tag].Text : null; }
	/// <summary>The ledger file's lines, none when no file was written.</summary>
	public string[] Ledger()
	{
		string dir = Path.Combine(Dir, "GALDALIN");
		string f = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.csv").SingleOrDefault() : null;
		return f == null ? new string[0] : File.ReadAllLines(f);
	}
}
