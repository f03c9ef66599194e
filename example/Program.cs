// The start: puts the indicator on the stand-in chart (stubs/) over a minute-bar file, as a user adds it
// to a chart, then prints what the chart shows. Usage: see README.md.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

/// <summary>
/// Command-line runner: reads options and Input=Value pairs, runs one PFXHTF over a bar file on a
/// Chart, then prints the alerts, the drawn objects, the fixed-text panels and any ledger CSV the
/// run wrote.
/// </summary>
static class Program
{
	static int Main(string[] args)
	{
		// The bar file must come first, so no arguments or an option in its place prints usage and
		// exits with 2, the same code as a bad option or input.
		if (args.Length == 0 || args[0].StartsWith("--")) {
			Console.WriteLine("usage: FILE [--type Minute|Day|Week] [--period N] [--instrument NAME] [--tick SIZE] [--point-value V]"
				+ " [--live \"yyyy-MM-dd HH:mm\"] [--userdata DIR] [--tz ZONE] [Input=Value ...]");
			return 2;
		}
		var inv = CultureInfo.InvariantCulture;
		// Without --live, LiveFrom stays at DateTime.MaxValue and every bar runs historical.
		string type = "Minute", instrument = "ES", period = "5", tick = "0.25", pointValue = "50", live = null;
		string userData = Path.Combine(Environment.CurrentDirectory, "userdata"), tz = null;
		// Created before the arguments are read: the Indicator constructor has already run
		// SetDefaults, so each Input=Value overrides a default.
		var indicator = new PFXHTF();
		for (int i = 1; i < args.Length; i++) {
			string a = args[i];
			// An option takes the next argument as its value; an option given last has none, so it
			// falls through and fails as "no input named --type".
			if (a.StartsWith("--") && i + 1 < args.Length) {
				string v = args[++i];
				if (a == "--type") type = v; else if (a == "--period") period = v; else if (a == "--instrument") instrument = v;
				else if (a == "--tick") tick = v; else if (a == "--point-value") pointValue = v; else if (a == "--live") live = v;
				else if (a == "--userdata") userData = v; else if (a == "--tz") tz = v;
				else { Console.WriteLine("unknown option " + a); return 2; }
				continue;
			}
			// Input=Value, as the host's property grid sets an input
			int eq = a.IndexOf('=');
			// GetProperty matches the public property name case-sensitively; eq > 0 also rejects
			// an empty name such as "=5".
			PropertyInfo p = eq > 0 ? typeof(PFXHTF).GetProperty(a.Substring(0, eq)) : null;
			if (p == null || !p.CanWrite) { Console.WriteLine("no input named " + (eq > 0 ? a.Substring(0, eq) : a)); return 2; }
			string text = a.Substring(eq + 1);
			// Enums parse ignoring case (HtfEntryMode=firsttouch), other types through
			// Convert.ChangeType with the invariant culture, so "0.65" reads the same in every
			// locale.
			p.SetValue(indicator, p.PropertyType.IsEnum ? Enum.Parse(p.PropertyType, text, true) : Convert.ChangeType(text, p.PropertyType, inv));
		}
		NinjaTrader.Core.Globals.UserDataDir = userData;
		if (tz != null) NinjaTrader.Core.Globals.GeneralOptions.TimeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(tz);

		var chart = new Chart((BarsPeriodType)Enum.Parse(typeof(BarsPeriodType), type, true), int.Parse(period, inv), instrument,
			double.Parse(tick, inv), double.Parse(pointValue, inv));
		if (live != null) chart.LiveFrom = DateTime.Parse(live, inv);
		// One second back, so a ledger file written in the run's first second still passes the
		// last-write filter below despite coarse file timestamps.
		DateTime started = DateTime.Now.AddSeconds(-1);
		chart.Run(indicator, Chart.ReadBars(args[0]));

		Console.WriteLine();
		Console.WriteLine("== alerts (" + chart.Alerts.Count + ")");
		foreach (string a in chart.Alerts) Console.WriteLine(a);
		Console.WriteLine();
		Console.WriteLine("== objects on the chart");
		// Tags are sorted ordinally for a stable listing; TextFixed objects are the panels and are
		// printed on their own.
		foreach (DrawObject o in chart.Objects.Values.Where(x => x.Kind != "TextFixed").OrderBy(x => x.Tag, StringComparer.Ordinal))
			Console.WriteLine(o);
		foreach (DrawObject o in chart.Objects.Values.Where(x => x.Kind == "TextFixed")) {
			Console.WriteLine();
			Console.WriteLine("== panel (" + o.Position + ")");
			Console.WriteLine(o.Text);
		}
		string dir = Path.Combine(userData, "GALDALIN");
		if (Directory.Exists(dir))
			foreach (string f in Directory.GetFiles(dir, "*.csv").Where(x => File.GetLastWriteTime(x) >= started)) {
				Console.WriteLine();
				Console.WriteLine("== ledger " + f);
				Console.Write(File.ReadAllText(f).Replace("\r\n", "\n"));
			}
		// 1 when an exception stopped the indicator (Chart.Error set), else 0; 2 is kept for usage
		// errors.
		return chart.Error == null ? 0 : 1;
	}
}
