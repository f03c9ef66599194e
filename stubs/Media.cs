// Stand-in for the few WPF media types (System.Windows.Media, System.Windows) that NinjaTrader 8's
// API passes to an indicator: colours and brushes as plain values, nothing is rendered.
using System;
using System.Globalization;

namespace System.Windows
{
	public enum TextAlignment { Left, Center }
}

namespace System.Windows.Media
{
	public struct Color
	{
		public byte A, R, G, B;

		public static Color FromArgb(byte a, byte r, byte g, byte b) { return new Color { A = a, R = r, G = g, B = b }; }
		public override string ToString() { return "#" + A.ToString("X2") + R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); }
	}

	public static class ColorConverter
	{
		/// <summary>Reads "#RRGGBB" (opaque) or "#AARRGGBB".</summary>
		public static object ConvertFromString(string value)
		{
			string h = (value ?? "").Trim().TrimStart('#');
			if (h.Length == 6) h = "FF" + h;
			uint v;
			if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
				throw new FormatException("Token is not valid: " + value);
			return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
		}
	}

	public abstract class Brush
	{
		/// <summary>Nothing changes a brush here, so freezing it keeps it as it is.</summary>
		public void Freeze() { }
	}

	public class SolidColorBrush : Brush
	{
		public SolidColorBrush(Color color) { Color = color; }
		public Color Color { get; private set; }
	}

	public static class Brushes
	{
		public static readonly Brush Transparent = Frozen(0, 255, 255, 255), Black = Frozen(255, 0, 0, 0), White = Frozen(255, 255, 255, 255);

		static Brush Frozen(byte a, byte r, byte g, byte b)
		{
			var s = new SolidColorBrush(Color.FromArgb(a, r, g, b));
			s.Freeze(); return s;
		}
	}
}
