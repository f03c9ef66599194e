// Stand-in for NinjaTrader 8's NinjaScript base: the lifecycle states, the Indicator base class with the
// members the indicator calls, Series<T>, and the ATR and EMA indicators (computed for real). The chart
// (Chart.cs) fills the protected state and calls OnStateChange / OnBarUpdate as the platform would.
using System;
using System.Collections.Generic;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript
{
	public enum State { SetDefaults, Configure, DataLoaded, Historical, Transition, Realtime, Terminated }
	public enum Calculate { OnBarClose }
	public enum MaximumBarsLookBack { Infinite }
	public enum Priority { High }

	/// <summary>Marks an input that the host's property grid and strategies set.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class NinjaScriptPropertyAttribute : Attribute { }

	/// <summary>One slot per primary bar, read and written by barsAgo from the owner's primary bar.</summary>
	public class Series<T>
	{
		public Series(Indicator owner) { this.owner = owner; }
		readonly Indicator owner;
		readonly List<T> slots = new List<T>();

		public T this[int barsAgo]
		{
			get { return GetValueAt(owner.CurrentBars[0] - barsAgo); }
			set {
				int i = owner.CurrentBars[0] - barsAgo;
				while (slots.Count <= i) slots.Add(default(T));
				slots[i] = value;
			}
		}
		public T GetValueAt(int barIndex)
		{
			if (barIndex < 0 || barIndex > owner.CurrentBars[0]) throw new ArgumentOutOfRangeException("barIndex");
			return barIndex < slots.Count ? slots[barIndex] : default(T);
		}
	}
}

namespace NinjaTrader.NinjaScript.Indicators
{
	/// <summary>
	/// What an indicator sees of its chart. BarsInProgress picks the series that Open, High, Low,
	/// Close, Time and CurrentBar read.
	/// </summary>
	public abstract class Indicator
	{
		/// <summary>Creating an indicator runs SetDefaults, as the platform does when it lists it.</summary>
		protected Indicator() { Chart.Call(this, "OnStateChange", OnStateChange); }

		public string Name { get; set; }
		public string Description { get; set; }
		public Calculate Calculate { get; set; }
		public bool IsOverlay { get; set; }
		public bool DisplayInDataBox { get; set; }
		public bool DrawOnPricePanel { get; set; }
		public bool PaintPriceMarkers { get; set; }
		public bool IsSuspendedWhileInactive { get; set; }
		public MaximumBarsLookBack MaximumBarsLookBack { get; set; }

		public State State { get; internal set; }
		public BarsPeriod BarsPeriod { get; internal set; }
		public Instrument Instrument { get; internal set; }
		public double TickSize { get { return Instrument.MasterInstrument.TickSize; } }
		public Bars[] BarsArray { get; internal set; }
		public int BarsInProgress { get; internal set; }
		public int[] CurrentBars { get; internal set; }
		public int CurrentBar { get { return CurrentBars[BarsInProgress]; } }
		internal BarSeries<double>[] Opens;
		public BarSeries<double>[] Highs { get; internal set; }
		public BarSeries<double>[] Lows { get; internal set; }
		public BarSeries<double>[] Closes { get; internal set; }
		internal BarSeries<DateTime>[] Times;
		public BarSeries<double> Open { get { return Opens[BarsInProgress]; } }
		public BarSeries<double> High { get { return Highs[BarsInProgress]; } }
		public BarSeries<double> Low { get { return Lows[BarsInProgress]; } }
		public BarSeries<double> Close { get { return Closes[BarsInProgress]; } }
		public BarSeries<DateTime> Time { get { return Times[BarsInProgress]; } }

		internal Chart Chart;
		internal readonly List<BarsPeriod> Added = new List<BarsPeriod>();

		protected virtual void OnStateChange() { }
		protected virtual void OnBarUpdate() { }
		internal void StateChange() { OnStateChange(); }
		internal void BarUpdate() { OnBarUpdate(); }

		/// <summary>Asks the chart for one more series; its index is the number of series added before it plus one.</summary>
		public void AddDataSeries(BarsPeriodType periodType, int period)
		{ Added.Add(new BarsPeriod { BarsPeriodType = periodType, Value = period }); }

		public void Print(object value) { Chart.Print(value == null ? "" : value.ToString()); }
		public void Alert(string id, Priority priority, string message, string soundLocation, int rearmSeconds,
			System.Windows.Media.Brush backBrush, System.Windows.Media.Brush foreBrush)
		{
			Chart.Alert(Times[0][0].ToString("yyyy-MM-dd HH:mm") + "  " + id + "  " + priority + "  " + message
				+ "  sound " + soundLocation + "  re-arm " + rearmSeconds + "s");
		}
		public void RemoveDrawObject(string tag) { Chart.Objects.Remove(tag); }
		/// <summary>Without a quote feed ask and bid are the last price.</summary>
		public double GetCurrentAsk() { return Closes[0][0]; }
		public double GetCurrentBid() { return Closes[0][0]; }

		public ATR ATR(int period) { return new ATR(BarsArray[0], period); }
		public ATR ATR(Bars bars, int period) { return new ATR(bars, period); }
		public EMA EMA(Bars bars, int period) { return new EMA(bars, period); }
	}

	/// <summary>
	/// A value per bar of one series, computed up to that series' current bar when read, and read by
	/// barsAgo from it.
	/// </summary>
	public abstract class BarsIndicator
	{
		protected BarsIndicator(Bars bars, int period) { this.bars = bars; Period = period; }
		readonly Bars bars;
		readonly List<double> values = new List<double>();
		protected readonly int Period;

		public double this[int barsAgo]
		{
			get {
				int i = bars.Current - barsAgo;
				if (barsAgo < 0 || i < 0) throw new ArgumentOutOfRangeException("barsAgo");
				while (values.Count <= i) {
					int k = values.Count;
					values.Add(Next(bars.At(k), k == 0 ? null : bars.At(k - 1), k == 0 ? double.NaN : values[k - 1], k));
				}
				return values[i];
			}
		}
		/// <summary>The value of bar k from that bar, the one before it (null at k = 0) and the previous value.</summary>
		protected abstract double Next(Bar bar, Bar before, double previous, int k);
	}

	/// <summary>Wilder's average of the true range; the first Period bars average what there is.</summary>
	public class ATR : BarsIndicator
	{
		public ATR(Bars bars, int period) : base(bars, period) { }
		protected override double Next(Bar bar, Bar before, double previous, int k)
		{
			double tr = bar.High - bar.Low;
			if (before != null) tr = Math.Max(tr, Math.Max(Math.Abs(bar.High - before.Close), Math.Abs(bar.Low - before.Close)));
			if (k == 0) return tr;
			int n = Math.Min(k + 1, Period);
			return (previous * (n - 1) + tr) / n;
		}
	}

	/// <summary>Exponential average of the close, k = 2 / (Period + 1), seeded with the first close.</summary>
	public class EMA : BarsIndicator
	{
		public EMA(Bars bars, int period) : base(bars, period) { }
		protected override double Next(Bar bar, Bar before, double previous, int k)
		{
			if (k == 0) return bar.Close;
			double f = 2.0 / (Period + 1);
			return bar.Close * f + previous * (1 - f);
		}
	}
}
