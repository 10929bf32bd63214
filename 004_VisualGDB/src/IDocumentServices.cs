/// <summary>
/// Gives the text of the project's files for reading and editing: the file's editing context,
/// and the text of an editor that has it open.
/// </summary>
public interface IDocumentServices
{
	/// <summary>
	/// The editing context of the file; create makes a missing file (empty) instead of failing.
	/// </summary>
	ParseContext2 GetParseContext(FileLocation location, bool create);

	/// <summary>
	/// The open editor's text of the file, or null when no editor has it open.
	/// </summary>
	OpenDocumentState GetOpenDocument(FileLocation location);
}
