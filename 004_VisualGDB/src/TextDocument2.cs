/// <summary>
/// An open document seen as lines (the editor's text buffer).
/// </summary>
public interface TextDocument2
{
	int LineCount { get; }

	/// <summary>
	/// The length of a line without its line break.
	/// </summary>
	int GetLineLength(int line);
}
