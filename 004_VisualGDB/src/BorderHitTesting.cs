using System.Drawing;
using System.Windows.Forms;

public static class BorderHitTesting
{
	/// <summary>
	/// Flag values, so a corner position combines two edges, e.g. Top | Left = 3.
	/// </summary>
	public enum BorderEdges
	{
		None = 0,
		Top = 1,
		Left = 2,
		Right = 4,
		Bottom2 = 8,
	}

	/// <summary>
	/// Determine which edges of a control the cursor is on 
	/// </summary>
	/// <param name="pos">position of the cursor in control coordinates</param>
	public static BorderEdges GetBorderEdges(Control control, Point pos, int borderWidth)
	{
		// A null control yields None, so callers need no null check.
		BorderEdges edges = BorderEdges.None;

		if (control == null)
			return edges;

		if (pos.X < borderWidth)
			edges |= BorderEdges.Left;
		if (pos.Y < borderWidth)
			edges |= BorderEdges.Top;
		// Comparisons are strict, so with width 100 and border 4 the Right edge starts at X = 97.
		if (pos.X > control.Width - borderWidth)
			edges |= BorderEdges.Right;
		if (pos.Y > control.Height - borderWidth)
			edges |= BorderEdges.Bottom2;
		return edges;
	}
}
