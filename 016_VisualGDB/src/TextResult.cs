using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The text typed since a completion popup opened (CompletionSetAdapter's key handler,
/// GetCurrentTextRange): the text, the range it covers in the editor, and whether it is made only
/// of identifier characters (an empty text counts as such).
/// </summary>
public struct TextResult
{
	public readonly string Text;
	public readonly SourceRange Range;
	public readonly bool IsIdentifier;

	public TextResult(string text, SourceRange range, bool isIdentifier)
	{
		Text = text;
		Range = range;
		IsIdentifier = isIdentifier;
	}
}
