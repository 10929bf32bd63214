using System;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Abstractions
{
	public static class DrawingContextExtensions
	{
		/// <summary>
		/// A horizontal line from x1 to x2 at y. With snapToPixels the line is moved to the middle
		/// of a pixel row, so a 1-pixel pen covers one row instead of blurring over two.
		/// </summary>
		public static void DrawHorizontalLine(this DrawingContext context, Pen pen, double x1, double x2, double y, bool snapToPixels = true)
		{
			if (snapToPixels)
				y = Math.Floor(y) + 0.5;
			context.DrawLine(pen, new Point(x1, y), new Point(x2, y));
		}

		/// <summary>
		/// A vertical line from y1 to y2 at x, snapped like DrawHorizontalLine.
		/// </summary>
		public static void DrawVerticalLine(this DrawingContext context, Pen pen, double x, double y1, double y2, bool snapToPixels = true)
		{
			if (snapToPixels)
				x = Math.Floor(x) + 0.5;
			context.DrawLine(pen, new Point(x, y1), new Point(x, y2));
		}

		/// <summary>
		/// Draws a glyph run (made by PortableGlyphFactory, baseline below its top) with its top-left
		/// corner at origin.
		/// </summary>
		public static void DrawGlyphRun(this DrawingContext context, Brush brush, GlyphRun run, Point origin)
		{
			context.PushTransform(new TranslateTransform(origin.X, origin.Y));
			context.DrawGlyphRun(brush, run);
			context.Pop();
		}
	}
}
