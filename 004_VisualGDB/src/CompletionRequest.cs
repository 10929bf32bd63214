using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The editing parameters that the editor hands to a document's language with a smart edit (an
/// indentation or an inserted text).
/// </summary>
public class CompletionRequest
{
	/// <summary>
	/// How the document indents its lines.
	/// </summary>
	public IndentationOptions Indentation;

	public struct IndentationOptions
	{
		public bool UseTabs;

		/// <summary>
		/// The columns that one tab stands for (0: 4).
		/// </summary>
		public int TabSize;
	}

	int TabSize => Indentation.TabSize > 0 ? Indentation.TabSize : 4;

	/// <summary>
	/// Adds the run that gives the line's leading whitespace as tabs (and the spaces left over)
	/// when it differs from that.
	/// </summary>
	public void GetTabIndentationRuns(int lineIndex, string line, List<DocumentRun> runs)
	{
		int columns = GetIndentationColumns(line, out int length);
		AddRun(lineIndex, line, length, new string('\t', columns / TabSize) + new string(' ', columns % TabSize), runs);
	}

	/// <summary>
	/// Adds the run that gives the line's leading whitespace as spaces when it differs from that.
	/// </summary>
	public void GetSpaceIndentationRuns(int lineIndex, string line, List<DocumentRun> runs)
	{
		int columns = GetIndentationColumns(line, out int length);
		AddRun(lineIndex, line, length, new string(' ', columns), runs);
	}

	int GetIndentationColumns(string line, out int length)
	{
		int columns = 0;
		for (length = 0; length < line.Length && (line[length] == ' ' || line[length] == '\t'); length++)
			columns = line[length] == '\t' ? (columns / TabSize + 1) * TabSize : columns + 1;
		return columns;
	}

	static void AddRun(int lineIndex, string line, int length, string indentation, List<DocumentRun> runs)
	{
		if (line.Substring(0, length) != indentation)
			runs.Add(new DocumentRun(SourceRange.MakeSingleLine(lineIndex, 0, length), indentation, ContentFormat.Default));
	}
}
