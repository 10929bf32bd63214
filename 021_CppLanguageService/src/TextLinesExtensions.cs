/*
 * Converts between the text lines, TextSpan and the SourceCoordinates and SourceRange types, and
 * reads or replaces text in a buffer. Line and column values pass through unchanged. Failing
 * result codes throw through ErrorHandler, except where GetTextInSpan is told not to throw.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

public static partial class TextLinesExtensions
{
    /// <summary>
    /// Returns one entry per line, excluding line breaks, since each read stops at the line's
    /// length. Any failing call throws.
    /// </summary>
    public static string[] GetTextLines(this IVsTextLines lines)
    {
        int lineCount;
        ErrorHandler.ThrowOnFailure(lines.GetLineCount(out lineCount));
        string[] result = new string[lineCount];
        for (int i = 0; i < lineCount; i++)
        {
            int length;
            ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(i, out length));
            ErrorHandler.ThrowOnFailure(lines.GetLineText(i, 0, i, length, out result[i]));
        }
        return result;
    }

    public static SourceCoordinates.SpanComparisonResult CompareWithSpan(this SourceCoordinates coords, TextSpan span)
    {
        SourceCoordinates start = new SourceCoordinates(span.iStartLine, span.iStartIndex);
        SourceCoordinates end = new SourceCoordinates(span.iEndLine, span.iEndIndex);
        return coords.CompareWithTextSpan(start, end);
    }

    public static TextSpan ToTextSpan(this SourceRange span)
    {
        return new TextSpan { iStartLine = span.InclusiveStart.Line, iStartIndex = span.InclusiveStart.CharOffset, iEndLine = span.ExclusiveEnd.Line, iEndIndex = span.ExclusiveEnd.CharOffset };
    }

    public static SourceRange ToTextRange(this TextSpan span)
    {
        SourceCoordinates start = new SourceCoordinates(span.iStartLine, span.iStartIndex);
        SourceCoordinates end = new SourceCoordinates(span.iEndLine, span.iEndIndex);
        return new SourceRange(start, end);
    }

    public static void ReplaceText(this IVsTextLines lines, SourceCoordinates start, SourceCoordinates end, string text)
    {
        TextSpan[] changedSpan = new TextSpan[1];
        if (text == null)
            text = "";
        // The text is marshalled as a BSTR and freed in finally even when ReplaceLines throws. A
        // null text becomes an empty string, which replaces the range with nothing.
        IntPtr bstr = Marshal.StringToBSTR(text);
        try
        {
            ErrorHandler.ThrowOnFailure(lines.ReplaceLines(start.Line, start.CharOffset, end.Line, end.CharOffset, bstr, text.Length, changedSpan));
        }
        finally
        {
            Marshal.FreeBSTR(bstr);
        }
    }

    public static string GetTextInSpan(this IVsTextLines lines, SourceRange span, bool throwOnFailure)
    {
        int endLine = span.ExclusiveEnd.Line;
        // A negative or int.MaxValue end line means the last line: with 10 lines it becomes 9. An
        // unreadable or empty buffer returns an empty string.
        if (endLine < 0 || endLine == int.MaxValue)
        {
            if (ErrorHandler.Failed(lines.GetLineCount(out endLine)) || endLine == 0)
                return "";
            endLine--;
        }

        int endIndex = span.ExclusiveEnd.CharOffset;
        // A negative or int.MaxValue end column becomes the length of the end line.
        if (endIndex < 0 || endIndex == int.MaxValue)
            lines.GetLengthOfLine(endLine, out endIndex);

        string text;
        int hr = lines.GetLineText(span.InclusiveStart.Line, span.InclusiveStart.CharOffset, endLine, endIndex, out text);
        // With throwOnFailure false, a failed read returns null instead of throwing.
        if (throwOnFailure)
            ErrorHandler.ThrowOnFailure(hr);
        else if (ErrorHandler.Failed(hr))
            text = null;
        return text;
    }
}
