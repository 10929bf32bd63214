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
	}
}
