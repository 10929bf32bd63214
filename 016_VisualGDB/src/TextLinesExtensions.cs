/*
 * Extension methods that insert or replace text in a Visual Studio text buffer while matching the
 * line-ending style already used in it.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

#pragma warning disable 1591
public static partial class TextLinesExtensions
{
	public static void InsertLines(this IVsTextLines lines, int hintLineNo, string[] lineTexts, int hintCharOffset = 0, IVsTextView activeTextView = null)
	{
		int fixedLine = hintLineNo;
		int scrollLines = 0;
		var range = new SourceCoordinates(hintLineNo, hintCharOffset);
		bool isInsert = false;

		if (hintLineNo < 0)
		{
			lines.GetLineCount(out hintLineNo);
			--hintLineNo;

			int lineLength;
			lines.GetLengthOfLine(hintLineNo, out lineLength);

			fixedLine = hintLineNo - 1;
			range = new SourceCoordinates(hintLineNo, lineLength);
			isInsert = true;
		}

		string lineBreak = lines.GetLineEnding(fixedLine);
		// Every inserted line gets a trailing break, so text inserted at a line start pushes the
		// existing line down.
		string toReplace = string.Join(lineBreak, lineTexts) + lineBreak;
		if (isInsert)
			toReplace = lineBreak + toReplace;

		lines.ReplaceRange(SourceRange.MakeEmpty(range), toReplace);
		if (scrollLines != 0 && activeTextView != null)
			activeTextView.EnsureSpanVisible(range.ToTextSpan());
	}

	public static string GetLineEnding(this IVsTextLines lines, int lineNo)
	{
		try
		{
			var data = new LINEDATA[1];
			int hr = lines.GetLineData(lineNo, data, null);
			if (ErrorHandler.Failed(hr))
				hr = lines.GetLineData(0, data, null);

			if (ErrorHandler.Succeeded(hr))
			{
				try
				{
					switch (data[0].iEolType)
					{
						case EOLTYPE.eolCR: return "\r";
						case EOLTYPE.eolLF: return "\n";
						case EOLTYPE.eolCRLF: return "\r\n";
						case EOLTYPE.eolUNI_LINESEP: return "\u2028";
						case EOLTYPE.eolUNI_PARASEP: return "\u2029";
						case (EOLTYPE)7: return "\u0085";
						default: return "\r\n";
					}
				}
				finally
				{
					lines.ReleaseLineData(data);
				}
			}
		}
		catch { }

		return "\r\n";
	}

	public static void ReplaceRange(this IVsTextLines lines, SourceRange range, string toWrite)
	{
		// The BSTR is freed even when ReplaceLines fails, and a failing HRESULT is thrown. An
		// empty range makes this a pure insertion.
		var bstr = Marshal.StringToBSTR(toWrite);
		try
		{
			var updated = new TextSpan[1];
			ErrorHandler.ThrowOnFailure(lines.ReplaceLines(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset, bstr, toWrite.Length, updated));
		}
		finally
		{
			Marshal.FreeBSTR(bstr);
		}
	}

	public static TextSpan ToTextSpan(this SourceCoordinates position)
	{
		// Builds a zero-width span at the position.
		return new TextSpan { iStartLine = position.Line, iEndLine = position.Line, iStartIndex = position.CharOffset, iEndIndex = position.CharOffset };
	}
}
#pragma warning restore
