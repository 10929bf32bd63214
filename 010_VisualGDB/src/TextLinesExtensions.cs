/*
 * Editing helpers for an IVsTextLines buffer. InsertLines joins the given lines with the line
 * ending found at the target line, inserts the text at a position through ReplaceRange, and can
 * scroll a view to that position. GetLineEnding maps a line's end-of-line type to its string.
 * ReplaceRange passes the text to ReplaceLines as a BSTR that it frees afterwards.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::System.Runtime.InteropServices;
using global::System.IO;
using global::Microsoft.VisualStudio;
using global::ZalmeZa.Editor.Coordinates;
using global::Microsoft.VisualStudio.TextManager.Interop;

public static class TextLinesExtensions
{
    /// <summary>
    /// A value with no named enum member; GetLineEnding maps it to U+0085.
    /// </summary>
    private const global::Microsoft.VisualStudio.TextManager.Interop.EOLTYPE NextLineEolType = (global::Microsoft.VisualStudio.TextManager.Interop.EOLTYPE)7;

    public static void InsertLines(this IVsTextLines thisTextLines, int one_based_line, string[] lines, int char_offset_in_line = 0, IVsTextView view = null)
    {
        int requested_one_based_line = one_based_line;
        int error_code = 0;
        bool add_before = false;

        SourceCoordinates position = new SourceCoordinates(one_based_line, char_offset_in_line);
        if (one_based_line < 0)
        {
            thisTextLines.GetLineCount(out one_based_line);
            one_based_line--;

            int last_line_length;
            thisTextLines.GetLengthOfLine(one_based_line, out last_line_length);

            requested_one_based_line = one_based_line - 1;
            position = new SourceCoordinates(one_based_line, last_line_length);
            add_before = true;
        }

        string eol = thisTextLines.GetLineEnding(requested_one_based_line);
        // Every inserted line ends with eol, so text placed at a line start pushes the existing
        // line down intact. For example, a and b with CRLF become a, CRLF, b, CRLF. In append mode
        // a leading eol is added so the text starts on a new line.
        string line = string.Join(eol, lines) + eol;
        if (add_before)
        {
            line = eol + line;
        }
        thisTextLines.ReplaceRange(position.ToEmptyRange(), line);
        // The view is scrolled to the empty span at the insertion point, not to the end of the
        // inserted text.
        if (error_code == 0 && view != null)
        {
            view.EnsureSpanVisible(position.ToTextSpan());
        }
    }

    public static string GetLineEnding(this IVsTextLines thisTextLines, int one_based_line)
    {
        try
        {
            LINEDATA[] data = new LINEDATA[1];
            int rc = thisTextLines.GetLineData(one_based_line, data, null);
            if (ErrorHandler.Failed(rc))
                rc = thisTextLines.GetLineData(0, data, null);
            if (ErrorHandler.Succeeded(rc))
            {
                try
                {
                    switch (data[0].iEolType)
                    {
                        case global::Microsoft.VisualStudio.TextManager.Interop.EOLTYPE.eolCR:
                            return "\r";
                        case global::Microsoft.VisualStudio.TextManager.Interop.EOLTYPE.eolLF:
                            return "\n";
                        case global::Microsoft.VisualStudio.TextManager.Interop.EOLTYPE.eolCRLF:
                            return "\r\n";
                        case global::Microsoft.VisualStudio.TextManager.Interop.EOLTYPE.eolUNI_LINESEP:
                            return "\x2028";
                        case global::Microsoft.VisualStudio.TextManager.Interop.EOLTYPE.eolUNI_PARASEP:
                            return "\x2029";
                        case NextLineEolType:
                            return "\x0085";
                        default:
                            return "\r\n";
                    }
                }
                finally
                {
                    // Released in finally because each branch of the switch returns from inside
                    // the try. It runs only after a successful read.
                    thisTextLines.ReleaseLineData(data);
                }
            }
        }
        catch
        {
        }

        return "\r\n";
    }

    /// <summary>
    /// Replaces the text from the inclusive start to the exclusive end, so an empty range is a pure
    /// insert. A failed ReplaceLines throws through ThrowOnFailure, and the BSTR is still freed.
    /// </summary>
    public static void ReplaceRange(this IVsTextLines thisTextLines, SourceRange range, string new_line_with_eol)
    {
        IntPtr bstr = Marshal.StringToBSTR(new_line_with_eol);
        try
        {
            TextSpan[] destSpans = new TextSpan[1];
            ErrorHandler.ThrowOnFailure(thisTextLines.ReplaceLines(range.InclusiveStart.Line, range.InclusiveStart.CharOffset, range.ExclusiveEnd.Line, range.ExclusiveEnd.CharOffset, bstr, new_line_with_eol.Length, destSpans));
        }
        finally
        {
            Marshal.FreeBSTR(bstr);
        }
    }

    /// <summary>
    /// The span has zero width, with its start and end both at the coordinate.
    /// </summary>
    public static global::Microsoft.VisualStudio.TextManager.Interop.TextSpan ToTextSpan(this SourceCoordinates coordinate)
    {
        return new global::Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = coordinate.Line, iEndLine = coordinate.Line, iStartIndex = coordinate.CharOffset, iEndIndex = coordinate.CharOffset };
    }
}
