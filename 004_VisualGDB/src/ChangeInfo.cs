using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One edit of a document as the editor reports it (IEditorState.Notified): the text between
/// EndOffset and StartOffset was replaced, and the text that followed it now starts at After.
/// The names are seen from the unchanged text: EndOffset is where the text before the edit ends
/// (the edit's first position), StartOffset is where the text after the edit started before the
/// edit. A position behind the edit keeps its distance from StartOffset, counted from After
/// (SourceRangeHelpers.MapCoordinates).
/// </summary>
public struct ChangeInfo
{
	public SourceCoordinates EndOffset;
	public SourceCoordinates StartOffset;
	public SourceCoordinates After;

	/// <summary>
	/// The text the edit replaced, as it stood before the edit.
	/// </summary>
	public SourceRange ReplacedRange => new SourceRange(EndOffset, StartOffset);
}
