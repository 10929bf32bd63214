using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dravidor.GUI.WPF;

namespace Dravidor.GUI.Portable.Tools
{
	/// <summary>
	/// Element tree, colour and metric helpers of the portable controls. The tree walks are those
	/// of WPFTools, offered here as extension methods.
	/// </summary>
	public static class GUITools
	{
		public static double HorizontalScrollBarHeight => SystemParameters.HorizontalScrollBarHeight;
		public static double VerticalScrollBarWidth => SystemParameters.VerticalScrollBarWidth;

		public static T FindVisualParent<T>(this DependencyObject obj) where T : class => WPFTools.FindVisualParent<T>(obj);
		public static T FindLogicalParent<T>(this DependencyObject obj) where T : class => WPFTools.FindLogicalParent<T>(obj);
		public static T FindChild<T>(this DependencyObject obj) where T : DependencyObject => WPFTools.FindChild<T>(obj);

		/// <summary>
		/// The element itself, then each of its visual parents up to the root.
		/// </summary>
		public static IEnumerable<DependencyObject> WalkVisualStack(this DependencyObject obj) => WPFTools.WalkVisualStack(obj);

		public static double DistanceSquare(Point left, Point right) => WPFTools.DistanceSquare(left, right);

		/// <summary>
		/// True when the keyboard focus is on a text box inside <paramref name="root"/> (or on
		/// the root itself).
		/// </summary>
		public static bool IsFocusedOnTextBox(DependencyObject root)
		{
			if (!(Keyboard.FocusedElement is TextBox focused))
				return false;
			foreach (var obj in WalkVisualStack(focused))
				if (obj == root)
					return true;
			return false;
		}

		/// <summary>
		/// An opaque colour from 0xRRGGBB.
		/// </summary>
		public static Color ColorFromRGB(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

		public static SolidColorBrush ToBrush(Color color, byte alpha)
		{
			var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// An unset (fully transparent black) colour gives the brush of <paramref name="fallback"/>.
		/// </summary>
		public static SolidColorBrush ToBrush(Color color, Color fallback)
		{
			var brush = new SolidColorBrush(color == default(Color) ? fallback : color);
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// The brightness (value) of the colour in the hue/saturation/brightness model, from 0 for
		/// black to 1 for the brightest channel at full intensity.
		/// </summary>
		public static double GetBrightness(Color color) => Math.Max(color.R, Math.Max(color.G, color.B)) / 255.0;

		/// <summary>
		/// An opaque colour from hue (degrees, 0 to 360), saturation and brightness (0 to 1).
		/// </summary>
		public static Color ColorFromHSB(double hue, double saturation, double brightness)
		{
			hue = ((hue % 360) + 360) % 360;
			saturation = Math.Max(0, Math.Min(1, saturation));
			brightness = Math.Max(0, Math.Min(1, brightness));

			double chroma = brightness * saturation;
			double x = chroma * (1 - Math.Abs((hue / 60) % 2 - 1));
			double m = brightness - chroma;
			double r, g, b;
			switch ((int)(hue / 60))
			{
				case 0: r = chroma; g = x; b = 0; break;
				case 1: r = x; g = chroma; b = 0; break;
				case 2: r = 0; g = chroma; b = x; break;
				case 3: r = 0; g = x; b = chroma; break;
				case 4: r = x; g = 0; b = chroma; break;
				default: r = chroma; g = 0; b = x; break;
			}
			return Color.FromRgb((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
		}
	}
}
