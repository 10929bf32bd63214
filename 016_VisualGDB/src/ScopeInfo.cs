using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One matched group of brackets that a parser reports for brace highlighting: the ranges of the
/// opening and closing brackets, in that order.
/// </summary>
public class ScopeInfo
{
    public readonly SourceRange[] Ranges;

    public ScopeInfo(SourceRange[] ranges)
    {
        Ranges = ranges;
    }
}
