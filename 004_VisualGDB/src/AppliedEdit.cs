using ZalmeZa.Editor.Coordinates;

/// <summary>
/// What an edit of a text buffer did (EditorEventArgs.Edit): the range of the old text that it
/// replaced, the text that it put there, and the position right after that text (where the caret
/// stands after typing it).
/// </summary>
public class AppliedEdit
{
	public readonly SourceRange Range;
	public readonly string Text;
	public readonly SourceCoordinates Position;

	public AppliedEdit(SourceRange range, string text, SourceCoordinates position)
	{
		Range = range;
		Text = text;
		Position = position;
	}

	public override string ToString() => Range + " => \"" + Text + "\"";
}
