using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Text helpers of the package's completion popup over an editor: the word at the caret, the text
/// typed since completion started and the replacement of that word by a committed entry.
/// </summary>
static class TextEditHelper
{
    /// <summary>
    /// The text of one line without its line break; null when the editor cannot read it.
    /// </summary>
    public static string GetLineText(ITextSource source, int line)
    {
        return source.TextInRange(new SourceRange(new SourceCoordinates(line, 0), new SourceCoordinates(line, int.MaxValue)), false);
    }

    /// <summary>
    /// The identifier around the caret on the caret's line (an empty range at the caret when there
    /// is none). A caret past the end of the line counts as being at its end.
    /// </summary>
    public static SourceRange GetWordRangeAtCaret(EditorView editor)
    {
        var caret = editor.Coordinates;
        string lineText = GetLineText(editor, caret.Line) ?? "";
        int column = Math.Min(Math.Max(caret.CharOffset, 0), lineText.Length);
        int start = column, end = column;
        while (start > 0 && Lexer2.IsIdentifierChar(lineText[start - 1]))
            start--;
        while (end < lineText.Length && Lexer2.IsIdentifierChar(lineText[end]))
            end++;
        return new SourceRange(new SourceCoordinates(caret.Line, start), new SourceCoordinates(caret.Line, end));
    }

    /// <summary>
    /// Replaces the word at the caret with text and puts the caret after it. With truncateAtCaret
    /// only the part of the word left of the caret is replaced (the rest stays after the inserted
    /// text), and appendSpace then adds a space between them.
    /// </summary>
    public static SourceCoordinates InsertText(EditorView editor, string text, bool truncateAtCaret, bool appendSpace)
    {
        var range = GetWordRangeAtCaret(editor);
        var caret = editor.Coordinates;
        var end = range.ExclusiveEnd;
        if (truncateAtCaret && caret.Line == end.Line && caret.CharOffset < end.CharOffset)
        {
            end = new SourceCoordinates(end.Line, Math.Max(caret.CharOffset, range.InclusiveStart.CharOffset));
            if (appendSpace)
                text += " ";
        }

        editor.ReplaceTextInRange(new SourceRange(range.InclusiveStart, end), text);
        var coordinates = new SourceCoordinates(range.InclusiveStart.Line, range.InclusiveStart.CharOffset + text.Length);
        editor.Coordinates = coordinates;
        return coordinates;
    }

    /// <summary>
    /// The text from start to the end of the word at the caret (what the popup filters its list by);
    /// range is set to where it stands and caretInsideWord tells whether the word goes on right of
    /// the caret. A caret before start or on another line gives "" with an empty range at start;
    /// a failure to read the editor is logged and gives "" too.
    /// </summary>
    public static string GetTypedText(EditorView editor, SourceCoordinates start, ref SourceRange range, ref bool caretInsideWord, ILogger logger)
    {
        try
        {
            var caret = editor.Coordinates;
            if (caret.Line != start.Line || caret.CharOffset < start.CharOffset)
            {
                range = new SourceRange(start, start);
                caretInsideWord = false;
                return "";
            }

            var word = GetWordRangeAtCaret(editor);
            var end = word.ExclusiveEnd.CharOffset > caret.CharOffset ? word.ExclusiveEnd : caret;
            caretInsideWord = end.CharOffset > caret.CharOffset;
            range = new SourceRange(start, end);
            return editor.TextInRange(range, false) ?? "";
        }
        catch (Exception ex)
        {
            logger?.LogException(ex, "while reading the text typed for completion");
            range = new SourceRange(start, start);
            caretInsideWord = false;
            return "";
        }
    }
}
