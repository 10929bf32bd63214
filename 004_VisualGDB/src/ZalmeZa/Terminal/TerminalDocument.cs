using System;
using System.Collections.Generic;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The line table of a terminal buffer: a LineInfo for each line of its text document, kept in
	/// step with the document's lines.
	/// </summary>
	public class TerminalDocument
	{
		readonly List<LineInfo> lines = new List<LineInfo>();

		public LineInfo GetAttributes(int line)
		{
			if (line < 0 || line >= lines.Count)
				return default(LineInfo);
			return lines[line];
		}

		public void MarkWrapped(int line)
		{
			Modify(line, (ref LineInfo info) => info.IsWrapped = true);
		}

		public void SetMarker(int line, LineMarker marker)
		{
			Modify(line, (ref LineInfo info) => info.Marker = marker);
		}

		internal void InsertLines(int line, int count)
		{
			while (lines.Count < line)
				lines.Add(default(LineInfo));
			lines.InsertRange(line, new LineInfo[count]);
		}

		internal void RemoveLines(int line, int count)
		{
			if (line >= lines.Count)
				return;
			lines.RemoveRange(line, Math.Min(count, lines.Count - line));
		}

		internal void Clear()
		{
			lines.Clear();
		}

		/// <summary>
		/// A line gets the time when text is first written into it.
		/// </summary>
		internal void OnLineWritten(int line)
		{
			Modify(line, (ref LineInfo info) =>
			{
				if (info.Time == default(DateTime))
					info.Time = DateTime.Now;
			});
		}

		/// <summary>
		/// Gives count cells from column on the attributes; the line's cells grow to lineLength.
		/// </summary>
		internal void SetCells(int line, int column, int count, int lineLength, CellAttributes attributes)
		{
			Modify(line, (ref LineInfo info) =>
			{
				if (info.Cells == null && attributes.IsInvalid)
					return;
				CellAttributes[] cells = Resize(info.Cells, lineLength);
				for (int i = column; i < column + count && i < cells.Length; i++)
					cells[i] = attributes;
				info.Cells = cells;
			});
		}

		/// <summary>
		/// Inserts (count &gt; 0) or removes (count &lt; 0) cells at column and cuts the line's
		/// cells to lineLength.
		/// </summary>
		internal void ShiftCells(int line, int column, int count, int lineLength)
		{
			Modify(line, (ref LineInfo info) =>
			{
				if (info.Cells == null)
					return;
				List<CellAttributes> cells = new List<CellAttributes>(info.Cells);
				if (column < cells.Count)
				{
					if (count > 0)
						cells.InsertRange(column, new CellAttributes[count]);
					else
						cells.RemoveRange(column, Math.Min(-count, cells.Count - column));
				}
				info.Cells = Resize(cells.ToArray(), lineLength);
			});
		}

		static CellAttributes[] Resize(CellAttributes[] cells, int length)
		{
			if (cells != null && cells.Length == length)
				return cells;
			CellAttributes[] result = new CellAttributes[length];
			if (cells != null)
				Array.Copy(cells, result, Math.Min(cells.Length, length));
			return result;
		}

		delegate void LineAction(ref LineInfo info);

		void Modify(int line, LineAction action)
		{
			if (line < 0)
				return;
			while (lines.Count <= line)
				lines.Add(default(LineInfo));
			LineInfo info = lines[line];
			action(ref info);
			lines[line] = info;
		}
	}
}
