/*
 * A row in a test-controlled grid, giving its index, value text, cell rectangles, foreground
 * colors and staleness.
 */
using System;
using System.CodeDom.Compiler;
using System.Reflection.Emit;

namespace VisualGDB.AutoTests
{
	public interface IRow
	{
		int Index { get; }
		void ScrollIntoView();
		System.Drawing.Rectangle GetCellRectangle(int cellIndex);
		string Value { get; }
		uint GetCellForeColor(int cellIndex);
		bool IsCellStale(int cellIndex);
	}
}
