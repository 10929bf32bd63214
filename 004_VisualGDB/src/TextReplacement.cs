using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One edit of a document: RangeToReplace is replaced with NewText.
/// </summary>
public class TextReplacement
{
	public readonly SourceRange RangeToReplace;
	public readonly string NewText;
	public readonly EditKind Kind;

	public TextReplacement(SourceRange rangeToReplace, string newText, EditKind kind)
	{
		RangeToReplace = rangeToReplace;
		NewText = newText;
		Kind = kind;
	}

	public override string ToString() => RangeToReplace + " => \"" + NewText + "\"";
}
