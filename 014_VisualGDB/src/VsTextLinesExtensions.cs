/*
 * Extension helpers that bridge Visual Studio's IVsTextLines buffer and TextSpan with the editor's
 * SourceCoordinates and SourceRange types. They read all lines, convert spans and ranges field by
 * field, replace a range of text, and read a range that may run to the end of the buffer.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Utils;

public static class VsTextLinesExtensions
{
    /// <summary>
    /// Each line is read from column 0 to its reported length. A failing HRESULT from any call
    /// throws.
    /// </summary>
    public static string[] GetAllLines(this IVsTextLines textLines)
    {
        int lineCount;
        ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out lineCount));
        string[] rv = new string[lineCount];
        for (int i = 0; i < lineCount; i++)
        {
            int iLength;
            ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(i, out iLength));
            ErrorHandler.ThrowOnFailure(textLines.GetLineText(i, 0, i, iLength, out rv[i]));
        }
        return rv;
    }

    public static ZalmeZa.Editor.Coordinates.SourceCoordinates.SpanComparisonResult CompareToTextSpan(this ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates, TextSpan span)
    {
        ZalmeZa.Editor.Coordinates.SourceCoordinates start = new ZalmeZa.Editor.Coordinates.SourceCoordinates(span.iStartLine, span.iStartIndex);
        ZalmeZa.Editor.Coordinates.SourceCoordinates end = new ZalmeZa.Editor.Coordinates.SourceCoordinates(span.iEndLine, span.iEndIndex);
        return coordinates.CompareWithTextSpan(start, end);            
    }
    
    /// <summary>
    /// Start maps to iStart and ExclusiveEnd maps to iEnd, with no adjustment of either end.
    /// </summary>
    public static TextSpan ToTextSpan(this ZalmeZa.Editor.Coordinates.SourceRange range)
    {
        return new TextSpan() { iStartLine = range.InclusiveStart.Line, iStartIndex = range.InclusiveStart.CharOffset, iEndLine = range.ExclusiveEnd.Line, iEndIndex = range.ExclusiveEnd.CharOffset };            
    }
    public static ZalmeZa.Editor.Coordinates.SourceRange ToSourceRange(this TextSpan span)
    {
        ZalmeZa.Editor.Coordinates.SourceCoordinates start = new ZalmeZa.Editor.Coordinates.SourceCoordinates (span.iStartLine, span.iStartIndex);
        ZalmeZa.Editor.Coordinates.SourceCoordinates end = new ZalmeZa.Editor.Coordinates.SourceCoordinates(span.iEndLine, span.iEndIndex);
        return new ZalmeZa.Editor.Coordinates.SourceRange(start, end);
    }

    /// <summary>
    /// Null content becomes an empty string, so a null replacement deletes the range. The BSTR is
    /// freed in finally even when ReplaceLines fails.
    /// </summary>
    public static void ReplaceText (this IVsTextLines buffer, ZalmeZa.Editor.Coordinates.SourceCoordinates from, ZalmeZa.Editor.Coordinates.SourceCoordinates to, string newContent)
    {
        TextSpan[] span = new TextSpan[1];
        if (newContent == null)
            newContent = "";                        
        IntPtr bstr = Marshal.StringToBSTR(newContent);
        try
        {
            ErrorHandler.ThrowOnFailure(buffer.ReplaceLines(from.Line, from.CharOffset, to.Line, to.CharOffset, bstr, newContent.Length, span));
        }
        finally
        {                
            Marshal.FreeBSTR(bstr);
        }
    }

    public static string GetText (this IVsTextLines lines, ZalmeZa.Editor.Coordinates.SourceRange range, bool throwOnFailure)
    {            
        int lastLine = range.ExclusiveEnd.Line;
        if (lastLine < 0 || lastLine == int.MaxValue)
        {
            if (ErrorHandler.Failed(lines.GetLineCount(out lastLine)) || lastLine == 0)
                return "";

            lastLine--;
        }
        int lastChar = range.ExclusiveEnd.CharOffset;
        if (lastChar < 0 || lastChar == int.MaxValue)
            lines.GetLengthOfLine(lastLine, out lastChar);

        int hr;
        string rv;
        hr = lines.GetLineText(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, lastLine, lastChar, out rv);            
        if (throwOnFailure)
            ErrorHandler.ThrowOnFailure(hr);
        else if (ErrorHandler.Failed(hr))
            rv = null;
        return rv;
    }
}
