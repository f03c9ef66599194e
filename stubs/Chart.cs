// Stand-in for a NinjaTrader 8 chart, the host's part: it builds the chart's series and every series the
// indicator adds from minute bars, runs the indicator's lifecycle over them in time order, prints its
// Output window, logs its alerts and keeps what it draws, readable by tag.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript
{
	public class Chart
	{
		public Chart(BarsPeriodType periodType, int period, string instrument, double tickSize, double pointValue)
		{
			BarsPeriod = new BarsPeriod { BarsPeriodType = periodType, Value = period };
			Instrument = new Instrument { MasterInstrument = new MasterInstrument { Name = instrument, TickSize = tickSize, PointValue = pointValue } };
		}

		public BarsPeriod BarsPeriod { get; private set; }
		public Instrument Instrument { get; private set; }
		/// <summary>Bars stamped at or after this time run live (Realtime).</summary>
		public DateTime LiveFrom = DateTime.MaxValue;
		public readonly List<string> Output = new List<string>();
		public readonly List<string> Alerts = new List<string>();
		public readonly Dictionary<string, DrawObject> Objects = new Dictionary<string, DrawObject>();
		/// <summary>The message of the exception that stopped the indicator, or null.</summary>
		public string Error;

		/// <summary>Minute bars in the platform's text export: "yyyyMMdd HHmmss;open;high;low;close;volume", stamped at their close.</summary>
		public static List<Bar> ReadBars(string path)
		{
			var bars = new List<Bar>();
			var inv = CultureInfo.InvariantCulture;
			foreach (string line in File.ReadAllLines(path)) {
				if (line.Trim() == "") continue;
				string[] f = line.Split(';');
				bars.Add(new Bar { Time = DateTime.ParseExact(f[0].Trim(), "yyyyMMdd HHmmss", inv), Open = double.Parse(f[1], inv),
					High = double.Parse(f[2], inv), Low = double.Parse(f[3], inv), Close = double.Parse(f[4], inv), Volume = double.Parse(f[5], inv) });
			}
			return bars;
		}

		/// <summary>
		/// Configure, the series, DataLoaded, Historical, then every bar in time order (on equal stamps the
		/// chart's series first, then the added ones in their order), Transition and Realtime at LiveFrom,
		/// Terminated at the end. An exception stops the indicator there.
		/// </summary>
		public void Run(Indicator indicator, IList<Bar> minutes)
		{
			indicator.Chart = this; indicator.BarsPeriod = BarsPeriod; indicator.Instrument = Instrument;
			if (!Step(indicator, State.Configure)) return;
			var periods = new List<BarsPeriod> { BarsPeriod };
			periods.AddRange(indicator.Added);
			int n = periods.Count;
			indicator.BarsArray = new Bars[n]; indicator.CurrentBars = new int[n];
			indicator.Opens = new BarSeries<double>[n]; indicator.Highs = new BarSeries<double>[n];
			indicator.Lows = new BarSeries<double>[n]; indicator.Closes = new BarSeries<double>[n]; indicator.Times = new BarSeries<DateTime>[n];
			var events = new List<Tuple<DateTime, int, int>>();
			for (int s = 0; s < n; s++) {
				var bars = new Bars(periods[s], Build(minutes, periods[s]));
				indicator.BarsArray[s] = bars; indicator.CurrentBars[s] = -1;
				indicator.Opens[s] = new BarSeries<double>(bars, b => b.Open); indicator.Highs[s] = new BarSeries<double>(bars, b => b.High);
				indicator.Lows[s] = new BarSeries<double>(bars, b => b.Low); indicator.Closes[s] = new BarSeries<double>(bars, b => b.Close);
				indicator.Times[s] = new BarSeries<DateTime>(bars, b => b.Time);
				for (int i = 0; i < bars.Count; i++) events.Add(Tuple.Create(bars.GetTime(i), s, i));
			}
			events.Sort();
			if (!Step(indicator, State.DataLoaded) || !Step(indicator, State.Historical)) return;
			foreach (var e in events) {
				if (indicator.State == State.Historical && e.Item1 >= LiveFrom
					&& (!Step(indicator, State.Transition) || !Step(indicator, State.Realtime))) return;
				indicator.BarsArray[e.Item2].Current = e.Item3; indicator.CurrentBars[e.Item2] = e.Item3;
				indicator.BarsInProgress = e.Item2;
				if (!Call(indicator, "OnBarUpdate", indicator.BarUpdate)) return;
			}
			Step(indicator, State.Terminated);
		}

		static bool Step(Indicator indicator, State state)
		{
			indicator.State = state;
			return Call(indicator, "OnStateChange", indicator.StateChange);
		}

		/// <summary>Runs one of the indicator's methods; an exception is printed with the method's name and stops it.</summary>
		internal static bool Call(Indicator indicator, string method, Action run)
		{
			try { run(); return true; }
			catch (Exception e) {
				string why = e.Message;
				for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException) why += " - " + inner.Message;
				string text = indicator.Name + ": error in " + method + (method == "OnBarUpdate" ? " on bar " + indicator.CurrentBar + " of series " + indicator.BarsInProgress
					: " (" + indicator.State + ")") + ": " + why + " The indicator has stopped.";
				if (indicator.Chart == null) Console.WriteLine(text);
				else { indicator.Chart.Error = why; indicator.Chart.Print(text); }
				return false;
			}
		}

		internal void Print(string text) { Output.Add(text); Console.WriteLine(text); }
		internal void Alert(string text) { Alerts.Add(text); Console.WriteLine("ALERT " + text); }

		/// <summary>
		/// Groups minute bars into the period's bars: an N-minute bar ends at a multiple of N minutes from
		/// midnight, a Day bar at the next midnight, a Week bar at the midnight that ends Sunday. A period
		/// whose end the minutes never reach is left out.
		/// </summary>
		static List<Bar> Build(IList<Bar> minutes, BarsPeriod period)
		{
			var list = new List<Bar>();
			Bar cur = null;
			foreach (Bar m in minutes) {
				DateTime end = m.Time.TimeOfDay == TimeSpan.Zero ? m.Time : m.Time.Date.AddDays(1);
				if (period.BarsPeriodType == BarsPeriodType.Week)
					while (end.DayOfWeek != DayOfWeek.Monday) end = end.AddDays(1);
				else if (period.BarsPeriodType == BarsPeriodType.Minute && m.Time.TimeOfDay != TimeSpan.Zero) {
					int ms = (int)Math.Ceiling(m.Time.TimeOfDay.TotalMinutes / period.Value) * period.Value;
					end = m.Time.Date.AddMinutes(Math.Min(ms, 1440));
				}
				if (cur == null || cur.Time != end) {
					cur = new Bar { Time = end, Open = m.Open, High = m.High, Low = m.Low };
					list.Add(cur);
				}
				cur.High = Math.Max(cur.High, m.High); cur.Low = Math.Min(cur.Low, m.Low);
				cur.Close = m.Close; cur.Volume += m.Volume;
			}
			if (cur != null && minutes[minutes.Count - 1].Time < cur.Time) list.RemoveAt(list.Count - 1);
			return list;
		}
	}
}
