/// <summary>
/// How the text of a DocumentRun is shown: as it is, as a comment, as modified text (a diff's new
/// side), or with the document's default edit handling.
/// </summary>
public enum ContentFormat
{
	Default,
	DefaultEditFlags,
	PlainText,
	NormalText,
	Comment,
	Modified,
}
