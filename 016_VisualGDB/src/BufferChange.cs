using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One change of a text buffer: the text OldText at Span (coordinates before the change) was
/// replaced with NewText. SourceFile.ApplyChange hands it to the file's CodeSource.
/// </summary>
public class BufferChange
{
    public readonly SourceRange Span;
    public readonly string OldText;
    public readonly string NewText;

    public BufferChange(SourceRange span, string oldText, string newText)
    {
        Span = span;
        OldText = oldText ?? "";
        NewText = newText ?? "";
    }

    /// <summary>
    /// Where the replaced text ends once NewText stands in it.
    /// </summary>
    public SourceCoordinates NewEnd
    {
        get
        {
            int lastBreak = NewText.LastIndexOf('\n');
            if (lastBreak < 0)
                return new SourceCoordinates(Span.InclusiveStart.Line, Span.InclusiveStart.CharOffset + NewText.Length);
            int lines = NewText.Split('\n').Length - 1;
            return new SourceCoordinates(Span.InclusiveStart.Line + lines, NewText.Length - lastBreak - 1);
        }
    }
}
