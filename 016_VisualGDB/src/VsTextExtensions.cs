/*
 * Extension helpers that convert between Visual Studio's IVsTextLines/TextSpan types and the
 * editor's SourceCoordinates/SourceRange, and that read or replace buffer text. Conversions copy
 * the four line and offset fields one for one, and the buffer calls turn failing HRESULTs into
 * exceptions unless GetText is told otherwise.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

public static class VsTextExtensions
{
    /// <summary>
    /// Reads each line from column 0 to its reported length; any failing HRESULT throws.
    /// </summary>
    public static string[] ReadAllLines(this IVsTextLines textLines)
    {
        int lines;
        ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out lines));
        string[] res = new string[lines];
        for (int i = 0; i < lines; i++)
        {
            int len;
            ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(i, out len));
            ErrorHandler.ThrowOnFailure(textLines.GetLineText(i, 0, i, len, out res[i]));
        }
        return res;
    }

    public static SourceCoordinates.SpanComparisonResult CompareWithSpan(this SourceCoordinates position, TextSpan range)
    {
        var start = new SourceCoordinates(range.iStartLine, range.iStartIndex);
        var end = new SourceCoordinates(range.iEndLine, range.iEndIndex);
        return position.CompareWithTextSpan(start, end);
    }

    public static TextSpan ToTextSpan(this SourceRange range)
    {
        return new TextSpan() {iStartLine = range.InclusiveStart.Line, iStartIndex = range.InclusiveStart.CharOffset, iEndLine = range.ExclusiveEnd.Line, iEndIndex = range.ExclusiveEnd.CharOffset};
    }

    public static SourceRange ToSourceRange(this TextSpan sp)
    {
        var start = new SourceCoordinates(sp.iStartLine, sp.iStartIndex);
        var end = new SourceCoordinates(sp.iEndLine, sp.iEndIndex);
        return new SourceRange(start, end);
    }

    public static void ReplaceText(this IVsTextLines tl, SourceCoordinates start, SourceCoordinates end, string newText)
    {
        TextSpan[] changedSpan = new TextSpan[1];
        if (newText == null)
            newText = "";
        // The text is marshalled as a BSTR that is freed in finally even when ReplaceLines fails;
        // null text counts as empty, so the range is deleted.
        var bstrNewText = Marshal.StringToBSTR(newText);
        try
        {
            ErrorHandler.ThrowOnFailure(tl.ReplaceLines(start.Line, start.CharOffset, end.Line, end.CharOffset, bstrNewText, newText.Length, changedSpan));
        }
        finally
        {
            Marshal.FreeBSTR(bstrNewText);
        }
    }

    public static string GetText(this IVsTextLines tl, SourceRange range, bool useExceptions)
    {
        int endLine = range.ExclusiveEnd.Line;
        if (endLine < 0 || endLine == int.MaxValue)
        {
            int totalLines;
            if (ErrorHandler.Failed(tl.GetLineCount(out totalLines)) || totalLines == 0)
                return "";
            else
                endLine = totalLines - 1;
        }
        int endCharOffset = range.ExclusiveEnd.CharOffset;
        if (endCharOffset < 0 || endCharOffset == int.MaxValue)
            tl.GetLengthOfLine(endLine, out endCharOffset);

        int hr;
        string rv;
        hr = tl.GetLineText(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, endLine, endCharOffset, out rv);
        if (useExceptions)
            ErrorHandler.ThrowOnFailure(hr);
        else if (ErrorHandler.Failed(hr))
            rv = null;
        return rv;
    }
}
