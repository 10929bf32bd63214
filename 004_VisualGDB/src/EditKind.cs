/// <summary>
/// What an edit of a document does: Text inserts text whose line breaks take the document's line
/// ending, Replace puts the new text in as it is, Formatting changes whitespace only.
/// </summary>
public enum EditKind
{
	Text,
	Replace,
	Formatting,
}
