using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A view of an open document in the editor: its caret and the edits made through it.
/// </summary>
public interface EditorView : ITextSource
{
	/// <summary>
	/// Where the caret is.
	/// </summary>
	SourceCoordinates Coordinates { get; set; }

	void ReplaceTextInRange(SourceRange range, string text);
}
