namespace ZalmeZa.Editor.TextDocumentCommands
{
	/// <summary>
	/// A document that takes editing commands from its editor: caret and selection moves, text
	/// edits and view scrolling.
	/// </summary>
	public interface IEditableDocument
	{
		ISelectionCommands Selection { get; }

		IEditingCommands Editing { get; }

		IDocumentViewCommands View { get; }
	}
}
