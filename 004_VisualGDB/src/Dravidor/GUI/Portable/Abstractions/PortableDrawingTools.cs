/*
 * Builds straight-line path figures and geometries from a sequence of points.
 */
using System.Windows;
using System.Windows.Media;
using MeldeTia.Tools;

namespace Dravidor.GUI.Portable.Abstractions
{
	public class PortableDrawingTools
	{
		public static void SetX(ref Rect rect, double x) => rect.X = x;
		public static void SetY(ref Rect rect, double y) => rect.Y = y;

		public static PathFigure CreatePathFigure(bool isClosed, params Point[] points)
		{
			// An input that IsNullOrEmpty rejects gives null. A single point gives a figure with
			// no segments.
			if (points.IsNullOrEmpty())
				return null;
			var segments = new LineSegment[points.Length - 1];
			// Each point after the first becomes a stroked line segment. Example: three points
			// give a start point and two segments, and isClosed adds the edge back to the start.
			for (int i = 1; i < points.Length; i++)
				segments[i - 1] = new LineSegment { Point = points[i], IsStroked = true };
			return new PathFigure
			{
				StartPoint = points[0],
				Segments = new PathSegmentCollection(segments),
				IsClosed = isClosed
			};
		}

		public static PathGeometry CreatePolyLinePathGeometry(bool isClosed, params Point[] points)
		{
			var fig = CreatePathFigure(isClosed, points);
			// A null figure is passed on as a null geometry.
			if (fig == null)
				return null;
			return new PathGeometry { Figures = { fig } };
		}
	}
}
