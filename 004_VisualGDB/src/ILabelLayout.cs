/*
 * Contract for drawing, measuring and hit-testing a text cell's label at a given row, column and
 * dpi.
 */
using System.Drawing;

public interface ILabelLayout
{
	void DrawLabel(Graphics g, Rectangle r, SizeF sz, int rowid, int colid, int dpi, ReadonlyTextBrowser cell);
	int MeasureWidth(ReadonlyTextBrowser cell, Graphics g, int max);
	bool HitTest(Point p, ReadonlyTextBrowser cell, int dpi, int mySize, SizeF sz, int rowid);
}
