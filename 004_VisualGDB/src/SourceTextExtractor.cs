/*
 * Returns the text a SourceRange covers, one entry per line. The first line starts at the start
 * offset and the end line stops at the end offset.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

public static class SourceTextExtractor
{
	public static string[] ExtractLines(string[] lines, SourceRange range, bool autoIndent)
	{
		int maxLine = lines.Length-1;
		int lastLine = Math.Min(range.ExclusiveEnd.Line, maxLine);
		List<string> lst=new List<string>();

		for (int line = range.InclusiveStart.Line; line <= lastLine; line++)
		{
			string text = (line > maxLine) ? string.Empty : lines[line];

			int tcharStart;
			int tcharEnd;

			if (line == range.InclusiveStart.Line)
			{
				tcharStart = range.InclusiveStart.CharOffset;
				if (line == range.ExclusiveEnd.Line)
					tcharEnd = range.ExclusiveEnd.CharOffset;
				else
					tcharEnd = text.Length;
			}
			else
			{
				tcharStart = 0;
				if (line == range.ExclusiveEnd.Line)
				{
					tcharEnd = range.ExclusiveEnd.CharOffset;
				}
				else
				{
					tcharEnd = text.Length;
				}
			}

			// Extraction stops at an end offset of zero on the range's end line, so a range
			// ending at column 0 of a line leaves that line out.
			if (line == range.ExclusiveEnd.Line && tcharEnd == 0)
				break;

			// Offsets past the line's end are clamped to its length, so only a negative start or
			// an end before the start throws.
			if (tcharStart > text.Length)
				tcharStart = text.Length;
			if (tcharEnd > text.Length)
				tcharEnd = text.Length;
				
			if (tcharStart < 0 || tcharStart > text.Length || tcharEnd < tcharStart)
			{
				throw new Exception("Invalid text range: " + range);
			}

			string padding = "";
			// Only the start line can have a non-zero start, so padding restores its original
			// column.
			if (autoIndent && tcharStart > 0)
				padding = new string(' ', tcharStart);
				
			lst.Add(padding+text.Substring(tcharStart, tcharEnd - tcharStart));
		}

		return lst.ToArray();
	}
}
