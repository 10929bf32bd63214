using ZalmeZa.Editor.Interfaces;

/// <summary>
/// A document that an AI session's document host opened for editing (IDocumentHost.OpenDocument;
/// the IDE's EditableDocument, which part 016 names DocumentHandle): the session's file tab keeps
/// it to save the undo state before and after the AI's edits and to go back to them.
/// </summary>
public interface OpenResult
{
	/// <summary>
	/// Whether the document cannot be changed.
	/// </summary>
	bool IsReadOnly { get; }

	/// <summary>
	/// The document's state now: its undo state and text (and, with the options that ask for
	/// it, its outline).
	/// </summary>
	StructurallyEditableDocumentCheckpoint CreateCheckpoint(CheckpointOptions options);

	/// <summary>
	/// Forgets the undo states saved for the AI's edits of the file (the step was reverted).
	/// </summary>
	void ClearFileLevelCheckpoints();

	/// <summary>
	/// Computes the AI's edits of the document (their line numbers refer to the text that the
	/// outline was taken from) without making them yet: the result makes them.
	/// </summary>
	PendingEdit ApplyEdits(CoarseEditSet edits, ZalmeZa.Parsing.SemanticOutline.RootedSemanticOutlineNode[] outline);
}
