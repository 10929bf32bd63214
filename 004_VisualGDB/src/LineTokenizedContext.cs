using ZalmeZa.Editor;

/// <summary>
/// A line of a document with the tokens its language gave it.
/// </summary>
public class LineTokenizedContext
{
	public readonly int LineIndex;
	public readonly string Text;
	public readonly LineToken[] Tokens;

	/// <summary>
	/// The document the line belongs to; null when the line is tokenized outside one.
	/// </summary>
	public readonly DocumentRenderer Document;

	public LineTokenizedContext(int lineIndex, string text, LineToken[] tokens, DocumentRenderer document = null)
	{
		LineIndex = lineIndex;
		Text = text;
		Tokens = tokens;
		Document = document;
	}

	/// <summary>
	/// Adds an anchor at a column of this line for the owner (the start or the end of its range).
	/// </summary>
	public AnnotationEntry AddRegion(int column, ItemKind kind, ITrackedObject owner)
	{
		return Document.u1(new ZalmeZa.Editor.Coordinates.SourceCoordinates(LineIndex, column), kind, owner);
	}
}
