// Stand-in for NinjaTrader 8's drawing tools (NinjaTrader.NinjaScript.DrawingTools): each Draw call adds or
// replaces a plain object under its tag on the chart, its anchors turned from bars-ago into absolute bars
// (negative bars-ago reach right of the last bar). Nothing is rendered; the objects are read by tag.
using System;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.Indicators;

namespace NinjaTrader.NinjaScript.DrawingTools
{
	/// <summary>
	/// Every Draw method goes through Put, which turns bars-ago into bar indices counted from the
	/// owner's CurrentBar, that is, of the series in progress.
	/// </summary>
	public enum TextPosition { TopLeft, TopRight, BottomLeft, BottomRight }

	public class DrawObject
	{
		public string Tag, Kind, Text;
		public int StartBar, EndBar;
		public double StartY, EndY;
		public TextPosition Position;

		public override string ToString()
		{
			string at = Kind == "TextFixed" ? Position.ToString()
				: Kind == "Rectangle" || Kind == "Line" ? "bar " + StartBar + " @ " + StartY + " .. bar " + EndBar + " @ " + EndY
				: "bar " + StartBar + " @ " + StartY;
			return Tag + "  " + Kind + "  " + at + (Text != null ? "  \"" + Text.Replace("\n", " | ").Replace("\r", "") + "\"" : "");
		}
	}

	public static class Draw
	{
		static DrawObject Put(Indicator owner, string tag, string kind, int startBarsAgo, double startY, int endBarsAgo, double endY, string text)
		{
			var o = new DrawObject { Tag = tag, Kind = kind, StartBar = owner.CurrentBar - startBarsAgo, StartY = startY,
				EndBar = owner.CurrentBar - endBarsAgo, EndY = endY, Text = text };
			owner.Chart.Objects[tag] = o;
			return o;
		}

		/// <summary>
		/// Brushes, opacity, dash style, width and isAutoScale are ignored in this stub, while
		/// NinjaTrader applies them to the drawn object.
		/// </summary>
		public static DrawObject Rectangle(Indicator owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY,
			Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{ return Put(owner, tag, "Rectangle", startBarsAgo, startY, endBarsAgo, endY, null); }
		public static DrawObject Line(Indicator owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY,
			Brush brush, DashStyleHelper dashStyle, int width)
		{ return Put(owner, tag, "Line", startBarsAgo, startY, endBarsAgo, endY, null); }
		public static DrawObject Text(Indicator owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset,
			Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{ return Put(owner, tag, "Text", barsAgo, y, barsAgo, y, text); }
		public static DrawObject ArrowUp(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
		{ return Put(owner, tag, "ArrowUp", barsAgo, y, barsAgo, y, null); }
		public static DrawObject ArrowDown(Indicator owner, string tag, bool isAutoScale, int barsAgo, double y, Brush brush)
		{ return Put(owner, tag, "ArrowDown", barsAgo, y, barsAgo, y, null); }
		/// <summary>Text fixed in a corner of the chart: the indicator's panel.</summary>
		public static DrawObject TextFixed(Indicator owner, string tag, string text, TextPosition textPosition, Brush textBrush, SimpleFont font,
			Brush outlineBrush, Brush areaBrush, int areaOpacity)
		{
			DrawObject o = Put(owner, tag, "TextFixed", 0, 0, 0, 0, text);
			o.Position = textPosition; return o;
		}
	}
}
