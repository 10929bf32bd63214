using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The edits that change a document, with the ranges in the edited text that the user is to fill
/// in next (for example the placeholders of a format string).
/// </summary>
public class EditResult
{
	public readonly DocumentRun[] Edits;
	public readonly SourceRange[] Placeholders;

	public EditResult(DocumentRun[] edits, SourceRange[] placeholders)
	{
		Edits = edits;
		Placeholders = placeholders;
	}
}
