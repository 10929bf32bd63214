using System.Drawing;

/// <summary>
/// The margin of a <see cref="ReadonlyTextBrowser"/> that shows the 1-based number of each visible
/// line, right-aligned; rows that continue a line or show a virtual line stay blank.
/// </summary>
public class LineNumberMargin : ILabelLayout
{
	const int Padding = 4;

	readonly StringFormat _Format = new StringFormat(StringFormat.GenericTypographic) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

	/// <summary>
	/// The view hands itself to every call, so the margin keeps no reference to it.
	/// </summary>
	public LineNumberMargin(ReadonlyTextBrowser owner)
	{
	}

	public void DrawLabel(Graphics g, Rectangle r, SizeF charSize, int lineCount, int topRow, int rows, ReadonlyTextBrowser control)
	{
		var slots = control.LineSlots;
		if (slots == null)
			return;
		int previousLine = -1;
		using (var brush = new SolidBrush(Color.FromArgb(128, control.ForeColor)))
			for (int i = 0; i < rows && i < slots.Length; i++)
			{
				int line = slots[i].LineIndex;
				bool showNumber = slots[i].VirtualLine == null && line != previousLine && line < lineCount;
				previousLine = line;
				if (!showNumber)
					continue;
				float y = r.Top + i * charSize.Height;
				g.DrawString((line + 1).ToString(), control.Font, brush, new RectangleF(r.Left, y, r.Width - Padding, charSize.Height), _Format);
			}
	}

	/// <summary>
	/// Room for the digits of the highest line number (at least 3), plus the padding.
	/// </summary>
	public int MeasureWidth(ReadonlyTextBrowser control, Graphics g, int lineCount)
	{
		string widest = new string('0', System.Math.Max(3, lineCount.ToString().Length));
		return (int)System.Math.Ceiling(g.MeasureString(widest, control.Font, PointF.Empty, _Format).Width) + 2 * Padding;
	}

	/// <summary>
	/// Clicks are left to the view, which selects the whole line.
	/// </summary>
	public bool HitTest(Point p, ReadonlyTextBrowser control, int topRow, int rows, SizeF charSize, int row) => false;
}
