// Stand-in for NinjaTrader 8's NinjaTrader.Gui types that the indicator calls: brush (de)serialisation for
// workspaces and templates, line dash styles and fonts. Nothing is drawn.
using System;
using System.Windows.Media;

namespace NinjaTrader.Gui
{
	public enum DashStyleHelper { Solid, Dash, DashDot }

	/// <summary>Turns a brush into the text a workspace or template stores, and back.</summary>
	public static class Serialize
	{
		public static string BrushToString(Brush brush)
		{
			var s = brush as SolidColorBrush;
			return s == null ? "" : s.Color.ToString();
		}

		public static Brush StringToBrush(string value)
		{
			var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
			b.Freeze(); return b;
		}
	}
}

namespace NinjaTrader.Gui.Tools
{
	public class SimpleFont
	{
		public SimpleFont(string family, double size) { }
	}
}
