using System;
using System.Drawing;
using System.Windows.Forms;

namespace DravidorWindowsIntegration
{
	public static class MiscHelpers
	{
		[Flags]
		public enum NearEdgeInfo
		{
			None = 0,
			LeftEdge = 1,
			TopEdge = 2,
			RightEdge = 4,
			BottomEdge = 8,
		}

		/// <summary>
		/// Tells which edges of the control's client area lie within the distance of the point
		/// (in client coordinates); a point near a corner is near both edges.
		/// </summary>
		public static NearEdgeInfo IsNearEdge(Control control, Point point, int distance)
		{
			if (control == null)
				return NearEdgeInfo.None;
			var rc = control.ClientRectangle;
			var result = NearEdgeInfo.None;
			if (point.X - rc.Left < distance)
				result |= NearEdgeInfo.LeftEdge;
			if (point.Y - rc.Top < distance)
				result |= NearEdgeInfo.TopEdge;
			if (rc.Right - point.X < distance)
				result |= NearEdgeInfo.RightEdge;
			if (rc.Bottom - point.Y < distance)
				result |= NearEdgeInfo.BottomEdge;
			return result;
		}
	}
}
