using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The word being completed in the view: its range and its text.
/// </summary>
public class ViewRange
{
    public readonly SourceRange Range;
    public readonly string Text;

    public ViewRange(SourceRange range, string text)
    {
        Range = range;
        Text = text;
    }
}
