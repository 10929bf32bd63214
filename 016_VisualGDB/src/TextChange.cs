using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One edit of a document: Range is replaced with NewText; with LineEndings Normalize the line
/// breaks in NewText take the document's line ending.
/// </summary>
public class TextChange
{
    public enum LineEndingMode
    {
        Original,
        Normalize,
    }

    public readonly SourceRange Range;
    public readonly string NewText;
    public readonly LineEndingMode LineEndings;

    public TextChange(SourceRange range, string newText, LineEndingMode lineEndings)
    {
        Range = range;
        NewText = newText;
        LineEndings = lineEndings;
    }
}
