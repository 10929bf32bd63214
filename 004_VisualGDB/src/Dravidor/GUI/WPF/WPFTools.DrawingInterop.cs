/*
 * Helpers that walk WPF trees and convert between System.Drawing and WPF types. The parent
 * searches and stack walks climb the visual or logical tree starting with the given object itself,
 * while FindChild searches descendants depth first. The color, brush, font and image helpers
 * convert in both directions, scaling font sizes between points and 96-per-inch units.
 */
using Dravidor.GUI.Portable.Theming;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.WPF
{
	public static class WPFTools
	{
		/// <summary>
		/// Returns obj itself when it is already a T; null input, or reaching the root without a
		/// match, gives null.
		/// </summary>
		public static T FindVisualParent<T>(DependencyObject obj) where T : class
		{
			for (; obj != null; obj = VisualTreeHelper.GetParent(obj))
			{
				var typed = obj as T;
				if (typed != null)
					return typed;
			}

			return null;
		}

		public static T FindLogicalParent<T>(DependencyObject obj) where T : class
		{
			for (; obj != null; obj = LogicalTreeHelper.GetParent(obj))
			{
				var typed = obj as T;
				if (typed != null)
					return typed;
			}

			return null;
		}

		/// <summary>
		/// Lazy: each parent is looked up only as the sequence is enumerated, and obj comes first.
		/// </summary>
		public static IEnumerable<DependencyObject> WalkVisualStack(DependencyObject obj)
		{
			while (obj != null)
			{
				yield return obj;
				obj = VisualTreeHelper.GetParent(obj);
			}
		}

		public static IEnumerable<DependencyObject> WalkLogicalStack(DependencyObject obj)
		{
			while (obj != null)
			{
				yield return obj;
				obj = LogicalTreeHelper.GetParent(obj);
			}
		}

		/// <summary>
		/// A given opacity replaces the source alpha; without one the alpha is kept.
		/// </summary>
		public static System.Windows.Media.Color ToWPFColor(this System.Drawing.Color color, byte? opacity = null) => System.Windows.Media.Color.FromArgb(opacity ?? color.A, color.R, color.G, color.B);

		public static System.Drawing.Color ToWinformsColor(this System.Windows.Media.Color color, byte? opacity = null) => System.Drawing.Color.FromArgb(opacity ?? color.A, color.R, color.G, color.B);
		public static System.Windows.Media.SolidColorBrush ToWPFBrush(this System.Drawing.Color color) => new SolidColorBrush(color.ToWPFColor());

		/// <summary>
		/// Color.Empty means unset and selects the fallback; Color.Transparent is not equal to
		/// Empty and still converts.
		/// </summary>
		public static SolidColorBrush ToWPFBrush(this System.Drawing.Color color, SolidColorBrush fallback)
		{
			if (color == System.Drawing.Color.Empty)
				return fallback;
			return color.ToWPFBrush();
		}

		public static System.Windows.Media.SolidColorBrush ToWPFBrush(this System.Drawing.Color color, System.Drawing.Color fallback)
		{
			if (color == System.Drawing.Color.Empty)
				color = fallback;
			return color.ToWPFBrush();
		}

		/// <summary>
		/// Points to WPF units: a 12 pt font gives size 12 * 96 / 72 = 16. Only italic and bold
		/// carry over; underline and strikeout are dropped.
		/// </summary>
		public static Typeface ToWPFFont(this Font font, out double size)
		{
			size = font.Size * 96 / 72;
			return new Typeface(new System.Windows.Media.FontFamily(font.FontFamily.Name),
				(font.Style & System.Drawing.FontStyle.Italic) != 0 ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
				(font.Style & System.Drawing.FontStyle.Bold) != 0 ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
				System.Windows.FontStretches.Normal);
		}

		/// <summary>
		/// Reverse scaling, so 16 units become 12 pt. Only exactly Italic and exactly Bold map
		/// back, so Oblique or SemiBold come out regular.
		/// </summary>
		public static Font ToWinformsFont(this Typeface typeface, double size)
		{
			var style = System.Drawing.FontStyle.Regular;

			if (typeface.Style == System.Windows.FontStyles.Italic)
				style |= System.Drawing.FontStyle.Italic;

			if (typeface.Weight == System.Windows.FontWeights.Bold)
				style |= System.Drawing.FontStyle.Bold;

			return new Font(typeface.FontFamily.Source, (float)(size * 72 / 96), style);
		}

		/// <summary>
		/// The size is stored in WPF units truncated to int: 10 pt gives 13.33, stored as 13. The
		/// Typeface overload expects its size already in those units.
		/// </summary>
		public static PortableFontSpecifier ToPortableFont(this Font font) => new PortableFontSpecifier { FontFamily = font.FontFamily.Name, Size = (int)(font.Size * 96 / 72) };
		public static PortableFontSpecifier ToPortableFont(this Typeface font, double size) => new PortableFontSpecifier { FontFamily = font.FontFamily.Source, Size = (int)size };
		/// <summary>
		/// Squared Euclidean distance; compare it against a squared threshold.
		/// </summary>
		public static double DistanceSquare(System.Windows.Point left, System.Windows.Point right) => (left.X - right.X) * (left.X - right.X) + (left.Y - right.Y) * (left.Y - right.Y);

		public static System.Windows.Media.Imaging.BitmapImage ToWPFImage(this System.Drawing.Image img)
		{
			if (img == null)
				return null;
			var ms = new System.IO.MemoryStream();
			img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
			// Rewound so BitmapImage decodes the PNG from the start of the stream.
			ms.Position = 0;

			var wpfImage = new System.Windows.Media.Imaging.BitmapImage();
			wpfImage.BeginInit();
			wpfImage.StreamSource = ms;
			wpfImage.EndInit();

			return wpfImage;
		}

		/// <summary>
		/// Uses the same PNG encoding and returns the bytes; a null image gives null.
		/// </summary>
		public static byte[] ToByteArray(this System.Drawing.Image img)
		{
			if (img == null)
				return null;
			var ms = new System.IO.MemoryStream();
			img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
			return ms.ToArray();
		}

		/// <summary>
		/// Depth first: each child's whole subtree is searched before its next sibling, so the
		/// first match in that order wins; dependencyObject itself is never returned.
		/// </summary>
		public static T FindChild<T>(DependencyObject dependencyObject) where T : DependencyObject
		{
			if (dependencyObject == null)
				return null;
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
			{
				var child = VisualTreeHelper.GetChild(dependencyObject, i);

				var typed = child as T;
				if (typed == null)
					typed = FindChild<T>(child);
				if (typed != null)
					return typed;
			}

			return null;
		}

		/// <summary>
		/// Gives the same result as ToWPFBrush with a brush fallback.
		/// </summary>
		public static SolidColorBrush MakeBrush(System.Drawing.Color color, SolidColorBrush defaultBrush)
		{
			if (color == System.Drawing.Color.Empty)
				return defaultBrush;

			return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
		}


	}
}
