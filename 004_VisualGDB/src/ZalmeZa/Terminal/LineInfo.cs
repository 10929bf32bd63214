using System;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// What the terminal keeps beside the text of one line: the attributes of its cells, when it
	/// was written, and whether it continues on the next line.
	/// </summary>
	public struct LineInfo
	{
		/// <summary>
		/// One entry per character of the line; null while every cell has the default attributes.
		/// </summary>
		public CellAttributes[] Cells;

		public DateTime Time;

		/// <summary>
		/// The line is a separator drawn across the whole width.
		/// </summary>
		public bool IsHR;

		/// <summary>
		/// The text ran past the right edge and goes on in the next line.
		/// </summary>
		public bool IsWrapped;

		public LineMarker Marker;
	}
}
