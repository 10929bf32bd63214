/// <summary>
/// A mutable start and end line/column pair with value equality and conversion to the editor's
/// SourceRange.
/// </summary>
public class SourceSpan
{
    public int StartColumn;
    public int EndColumn;
    public int StartLine;
    public int EndLine;

    public SourceSpan()
    {
    }

    public SourceSpan(int line, int startIndex)
    {
        StartLine = EndLine = line;
        StartColumn = EndColumn = startIndex;
    }

    /// <summary>
    /// Makes the span single-line, ending delta columns after its start. For example, (3,10) with
    /// delta 4 ends at (3,14).
    /// </summary>
    public void SetLength(int delta)
    {
        EndLine = StartLine;
        EndColumn = StartColumn + delta;
    }

    /// <summary>
    /// XORs all four fields, so equal spans hash equally. Different spans can collide, for example
    /// when the start and end columns are swapped.
    /// </summary>
    public override int GetHashCode()
    {
        return StartColumn ^ EndColumn ^ StartLine ^ EndLine;
    }

    public override bool Equals(object obj)
    {
        SourceSpan other = obj as SourceSpan;
        if (other == null)
            return false;
        return other.StartLine == StartLine && other.StartColumn == StartColumn && other.EndLine == EndLine && other.EndColumn == EndColumn;
    }

    public ZalmeZa.Editor.Coordinates.SourceRange ToSourceRange()
    {
        return new ZalmeZa.Editor.Coordinates.SourceRange(new ZalmeZa.Editor.Coordinates.SourceCoordinates(StartLine, StartColumn), new ZalmeZa.Editor.Coordinates.SourceCoordinates(EndLine, EndColumn));
    }
}
