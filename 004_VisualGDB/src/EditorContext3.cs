/// <summary>
/// An editable editor document: its state, caret and text.
/// </summary>
public interface EditorContext3
{
	IDocumentSnapshot Snapshot { get; }

	ILogicalSelection LogicalSelection { get; }

	IDocumentStorage Storage { get; }

	TextBuffer Text { get; }

	/// <summary>
	/// The selected range and the caret in text coordinates.
	/// </summary>
	EditorSelection Selection { get; }

	/// <summary>
	/// The language behind the document, which finds the word at a position; null for plain text.
	/// </summary>
	CompletionBase WordExtentsProvider { get; }
}
