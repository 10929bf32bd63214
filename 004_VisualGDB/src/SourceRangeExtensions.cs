/*
 * Extension helpers for locating and editing text in editor documents and views by line/character
 * coordinates. Single lines are read by asking the text source for a range that ends at
 * int.MaxValue, and whole-word ranges come from Lexer2.GetWordExtents. The editor-view helpers
 * build on these to work out a completion filter typed since a query point and to replace the word
 * under the caret.
 */
using ZalmeZa.Editor.Coordinates;
using System;

public static class SourceRangeExtensions
{
    public static SourceRange GetRangeAt(this ITextSource d, SourceCoordinates coordinates, RangeOptions qualify)
    {
        var line = GetLineText(d, coordinates.Line);
        // Only the caret's own line is passed to the lexer, so a word never extends across lines.
        return Lexer2.GetWordExtents(line, coordinates, qualify);
    }

    /// <summary>
    /// Returns the range of the entire document
    /// </summary>
    public static SourceRange GetDocumentRange(this TextDocument2 rep)
    {
        var n = rep.LineCount;
        // An empty document yields the zero-length range (0,0)-(0,0).
        if (n <= 0)
            return new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(0, 0));

        var lastLine = n-1;
        var lastLineLen = rep.GetLineLength(lastLine);

        // For example, 3 lines whose last line is 5 characters long give (0,0)-(2,5).
        return new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(lastLine, lastLineLen));
    }

    public static string GetLineText(this ITextSource rep, int line)
    {
        // int.MaxValue as the end offset asks for everything up to the end of the line.
        return rep.TextInRange(new SourceRange(new SourceCoordinates(line, 0), new SourceCoordinates(line, int.MaxValue)), true);
    }

    public static string GetDocumentText(this TextDocument2 rep)
    {
        return ((ITextSource)rep).TextInRange(SourceRange.EntireDocument, true);
    }

    public static string[] GetDocumentLines(this TextDocument2 rep)
    {
        // Splits on '\n' only. A null document text yields null instead of throwing.
        return GetDocumentText(rep)?.Split('\n');
    }

    public static string ComputeCompletionFilter(this EditorView writer, SourceCoordinates queryLocation, out SourceRange filterRange, out bool filterEndsWord, ILogger diagnotics = null)
    {
        // The out values are set first so that early returns and the catch path still leave them
        // defined.
        filterRange = default(SourceRange);
        filterEndsWord = false;

        try
        {
            var currentLocation = writer.Coordinates;
            filterRange = new SourceRange(queryLocation, currentLocation);

            // If the caret is not after the query point, or is on another line, there is no
            // filter, but filterRange still holds the span.
            if (currentLocation <= queryLocation || filterRange.InclusiveStart.Line != filterRange.ExclusiveEnd.Line)
                return "";

            int defaultFilterLength = filterRange.ExclusiveEnd.CharOffset - filterRange.InclusiveStart.CharOffset;
            var textAfter = writer.TextInRange(new SourceRange(filterRange.InclusiveStart, filterRange.ExclusiveEnd.WithCharOffset(int.MaxValue)), true);
            // The filter is the text typed between the query point and the caret. textAfter
            // continues to the end of the line so the next character can be checked.
            string proposedFilter = textAfter.Substring(0, defaultFilterLength);

            // The filter ends a word when nothing follows it, or when the following character is
            // not an identifier character. For example, with textAfter "abc" and a filter of
            // length 3, the result is true.
            filterEndsWord = (proposedFilter.Length == textAfter.Length) || !Lexer2.IsIdentifierChar(textAfter[proposedFilter.Length]);
            diagnotics?.Log($"Updated filter for ({filterRange}): '{proposedFilter}' ({proposedFilter?.Length} characters)", Constants.Debug);
            return proposedFilter;
        }
        catch (Exception ex)
        {
            // Any failure is logged and treated as an empty filter.
            diagnotics?.LogException(ex, "while trying to compute completion filter", ProbeOptions.None);
            return "";
        }
    }

    /// <summary>
    /// Replaces the word at the caret with the given text and moves the caret after it
    /// </summary>
    /// <param name="writer">The editor view to modify</param>
    /// <param name="text">The text to insert</param>
    /// <param name="affectAdjacentCaretPosition">Whether only the part of the word before the caret should be replaced</param>
    /// <param name="addExtraSpaceIfAffected">Whether a space should be appended when only the part before the caret is replaced</param>
    /// <returns>The new caret position</returns>
    public static SourceCoordinates ReplaceWordAtCaret(this EditorView writer, string text, bool affectAdjacentCaretPosition = false, bool addExtraSpaceIfAffected = false)
    {
        var currentLocation = writer.Coordinates;
        var replacementRange = GetRangeAt(writer, currentLocation, RangeOptions.QualifyNext);

        // This branch applies only when the word lies on the caret's line and continues past the
        // caret.
        if (affectAdjacentCaretPosition && currentLocation.Line == replacementRange.InclusiveStart.Line
            && currentLocation.Line == replacementRange.ExclusiveEnd.Line && currentLocation.CharOffset < replacementRange.ExclusiveEnd.CharOffset)
        {
            // Truncates the range at the caret. For example, with the caret at 3 in "fooBar", text
            // "baz" with the extra space gives "baz Bar" and the caret at 4.
            replacementRange = new SourceRange(replacementRange.InclusiveStart, replacementRange.ExclusiveEnd.WithCharOffset(currentLocation.CharOffset));
            if (addExtraSpaceIfAffected)
                text += " ";
        }

        // MakeSingleLine uses the start line for both ends, so only the start line's offsets
        // matter.
        writer.ReplaceTextInRange(SourceRange.MakeSingleLine(replacementRange.InclusiveStart.Line, replacementRange.InclusiveStart.CharOffset, replacementRange.ExclusiveEnd.CharOffset), text);
        // The new caret position counts any appended space, because text was extended before this
        // point.
        var newLocation = replacementRange.InclusiveStart.WithCharOffset(replacementRange.InclusiveStart.CharOffset + text.Length);
        writer.Coordinates = newLocation;
        return newLocation;
    }
}
