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

	/// <summary>
	/// Takes the marks that a backend puts among the line's text (RegisterSymbolIconForString);
	/// null when the line is not shown.
	/// </summary>
	readonly System.Action<int, TokenMark[]> _AddMarks;

	public LineTokenizedContext(int lineIndex, string text, LineToken[] tokens, DocumentRenderer document = null, System.Action<int, TokenMark[]> addMarks = null)
	{
		LineIndex = lineIndex;
		Text = text;
		Tokens = tokens;
		Document = document;
		_AddMarks = addMarks;
	}

	/// <summary>
	/// Shows the marks (glyphs, taking no characters) before the text of the range on this line,
	/// as part of the view's augmentation set; they stay until the line is tokenized again.
	/// </summary>
	public void RegisterSymbolIconForString(ZalmeZa.Editor.Coordinates.SourceRange range, PromptDocumentHandle handle, TokenMark[] marks)
	{
		if (range.InclusiveStart.Line == LineIndex)
			_AddMarks?.Invoke(range.InclusiveStart.CharOffset, marks);
	}

	/// <summary>
	/// Adds an anchor at a column of this line for the owner (the start or the end of its range).
	/// </summary>
	public AnnotationEntry AddRegion(int column, ItemKind kind, ITrackedObject owner)
	{
		return Document.AddAnnotation(new ZalmeZa.Editor.Coordinates.SourceCoordinates(LineIndex, column), kind, owner);
	}
}
