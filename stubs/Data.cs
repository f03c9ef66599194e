// Stand-in for NinjaTrader 8's data side: bar periods, the bars of one series, the instrument, and
// NinjaTrader.Core.Globals (folders and the platform's time zone). Bars are filled by the chart (Chart.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NinjaTrader.Data
{
	public enum BarsPeriodType { Minute, Day, Week }

	public class BarsPeriod
	{
		public BarsPeriodType BarsPeriodType { get; set; }
		public int Value { get; set; }
		public override string ToString() { return Value + " " + BarsPeriodType; }
	}

	/// <summary>One bar; Time is its close in the platform time zone.</summary>
	public class Bar
	{
		public DateTime Time;
		public double Open, High, Low, Close, Volume;
	}

	/// <summary>
	/// Every loaded bar of one series. Count and the Get methods see them all; Current is the bar
	/// the chart has processed last (-1 before the first), and barsAgo counts back from it.
	/// </summary>
	public class Bars
	{
		internal Bars(BarsPeriod period, List<Bar> list) { BarsPeriod = period; this.list = list; Current = -1; }
		readonly List<Bar> list;
		internal int Current;

		public BarsPeriod BarsPeriod { get; private set; }
		public int Count { get { return list.Count; } }
		public DateTime GetTime(int index) { return list[index].Time; }
		public double GetHigh(int index) { return list[index].High; }
		public double GetLow(int index) { return list[index].Low; }

		internal Bar At(int index) { return list[index]; }
		internal Bar Ago(int barsAgo)
		{
			int i = Current - barsAgo;
			if (barsAgo < 0 || i < 0) throw new ArgumentOutOfRangeException("barsAgo", "barsAgo " + barsAgo + " is outside the " + (Current + 1) + " bars processed");
			return list[i];
		}
	}

	/// <summary>One value of each bar of a series (Open, High, Low, Close, Time), read by barsAgo.</summary>
	public class BarSeries<T>
	{
		internal BarSeries(Bars bars, Func<Bar, T> value) { this.bars = bars; this.value = value; }
		readonly Bars bars;
		readonly Func<Bar, T> value;
		public T this[int barsAgo] { get { return value(bars.Ago(barsAgo)); } }
	}

	public class Instrument
	{
		public MasterInstrument MasterInstrument { get; set; }
	}

	public class MasterInstrument
	{
		public string Name { get; set; }
		public double TickSize { get; set; }
		public double PointValue { get; set; }

		int Decimals
		{
			get {
				decimal t = (decimal)TickSize; int n = 0;
				while (t != decimal.Truncate(t) && n < 10) { t *= 10; n++; }
				return n;
			}
		}
		public double RoundToTickSize(double price)
		{ return Math.Round(Math.Round(price / TickSize, MidpointRounding.AwayFromZero) * TickSize, Decimals); }
		/// <summary>The price with as many decimals as the tick size has.</summary>
		public string FormatPrice(double price, bool tickDecimals)
		{ return price.ToString("F" + Decimals, CultureInfo.InvariantCulture); }
	}
}

namespace NinjaTrader.Core
{
	public class GeneralOptions
	{
		/// <summary>The platform's time zone: bar times are in it.</summary>
		public TimeZoneInfo TimeZoneInfo { get; set; }
	}

	public static class Globals
	{
		public static string UserDataDir = Path.Combine(Environment.CurrentDirectory, "userdata");
		public static string InstallDir = AppContext.BaseDirectory;
		public static GeneralOptions GeneralOptions = new GeneralOptions { TimeZoneInfo = TimeZoneInfo.Local };
	}
}
