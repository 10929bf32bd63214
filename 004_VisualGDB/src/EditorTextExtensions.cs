/*
 * Extracts text and word ranges from a line-based editor buffer. GetText joins the lines a range
 * covers while holding the buffer's lock. GetWordRange finds the word at a position, and GetLines
 * copies each line's text into an array.
 */
using ZalmeZa.Editor.Coordinates;
using System;
using System.Text;

public static class EditorTextExtensions
{
	public static string GetText(this TextBuffer ts, SourceRange rg)
	{
		lock (ts.TextLock)
		{
			// A reversed range is swapped, so the loop always runs from the earlier line to the
			// later one.
			if (rg.InclusiveStart >= rg.ExclusiveEnd)
				rg = new SourceRange(rg.ExclusiveEnd, rg.InclusiveStart);

			StringBuilder sb = new StringBuilder();
			int lastLine = ts.NumberOfLines - 1;
			int theEnd = Math.Min(rg.ExclusiveEnd.Line, lastLine);

			for (int i = rg.InclusiveStart.Line; i <= rg.ExclusiveEnd.Line; i++)
			{
				TextLine curLine = ts.GetLine(i);
				string text = curLine.RawText;
				int charStart, charEnd;
				if (i == rg.InclusiveStart.Line)
				{
					charStart = rg.InclusiveStart.CharOffset;
					charEnd = i == rg.ExclusiveEnd.Line ? rg.ExclusiveEnd.CharOffset : int.MaxValue;
				}
				else
					charStart = 0;

				charEnd = i == theEnd ? rg.ExclusiveEnd.CharOffset : int.MaxValue;

				// An end offset of 0 on the final line adds nothing, so the loop stops there.
				if (charEnd == 0 || text == null)
					break;

				// Only the final line has its line break trimmed, so earlier lines keep theirs
				// from RawText. For example, lines "abcdef\n" and "xyz" with range (0,3)-(1,2)
				// give "def\nxy".
				if (i == theEnd)
					text = text.TrimEnd('\r', '\n');

				if (charStart > text.Length)
					charStart = text.Length;
				if (charEnd > text.Length)
					charEnd = text.Length;


				if (charStart < 0 || charStart > text.Length || charEnd < charStart)
					throw new Exception("Invalid text range: " + rg.ToString());
				sb.Append(text.Substring(charStart, charEnd - charStart));
			}

			return sb.ToString();
		}
	}

	public static SourceRange GetWordRange(this EditorContext3 t, RangeOptions how, bool skipPrecedingWhitespace, SourceCoordinates? pos = null)
	{
		SourceCoordinates c = pos ?? t.LogicalSelection.CaretPosition;
		if (!c.Valid)
			return SourceRange.Invalid;

		string curLine = t.Text.GetLine(c.Line).Text;
		if (curLine == null)
			return SourceRange.Invalid;

		if (how == RangeOptions.Default && skipPrecedingWhitespace)
		{
			// Stepping left over whitespace lets a caret placed after a word and its trailing
			// spaces still find that word.
			while (c.CharOffset > 0 && c.CharOffset <= curLine.Length && char.IsWhiteSpace(curLine[c.CharOffset - 1]))
				c.CharOffset--;
		}

		SourceRange rg = t.WordExtentsProvider?.GetWordExtents(c, how) ?? SourceRange.Invalid;

		// The single-line lexer is the fallback when there is no provider or the provider returns
		// an invalid range.
		if (!rg.IsValid)
			rg = Lexer2.GetWordExtents(curLine, c, how);

		return rg;
	}

	public static string[] GetLines(this TextBuffer s)
	{
		string[] rs = new string[s.NumberOfLines];
		for (int i = 0; i < rs.Length; i++)
			rs[i] = s.GetLine(i).Text;

		return rs;
	}
}
