using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The source of a buffer's method tip, kept in the text buffer's property bag under its type.
/// Anchor is the position the open tip belongs to (the call's bracket). CodeSource.NotifyChange
/// hands it each buffer change: a change before the anchor moves it with the text, a change over
/// it closes the tip.
/// </summary>
public class TipSource
{
    public SourceCoordinates Anchor = SourceCoordinates.Invalid;

    public bool IsOpen
    {
        get { return Anchor.IsValid; }
    }

    public void OnBufferChanged(BufferChange change)
    {
        if (!Anchor.IsValid)
            return;
        SourceCoordinates oldEnd = change.Span.ExclusiveEnd;
        if (oldEnd <= Anchor)
        {
            SourceCoordinates newEnd = change.NewEnd;
            int charOffset = Anchor.Line == oldEnd.Line ? newEnd.CharOffset + (Anchor.CharOffset - oldEnd.CharOffset) : Anchor.CharOffset;
            Anchor = new SourceCoordinates(Anchor.Line + (newEnd.Line - oldEnd.Line), charOffset);
        }
        else if (change.Span.InclusiveStart <= Anchor)
            Anchor = SourceCoordinates.Invalid;
    }
}
