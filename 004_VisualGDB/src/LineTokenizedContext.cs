using ZalmeZa.Editor;

/// <summary>
/// A line of a document with the tokens its language gave it.
/// </summary>
public class LineTokenizedContext
{
	public readonly int LineIndex;
	public readonly string Text;
	public readonly LineToken[] Tokens;

	public LineTokenizedContext(int lineIndex, string text, LineToken[] tokens)
	{
		LineIndex = lineIndex;
		Text = text;
		Tokens = tokens;
	}
}
