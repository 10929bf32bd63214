/// <summary>
/// A piece of text that the report of a failed build command shows beside the command's output:
/// a file the command read (such as the response file that held its arguments) or a text that
/// explains the failure (such as the pattern that the output did not match).
/// </summary>
public struct BuildErrorEntry
{
	/// <summary>
	/// The file's path, or a title in parentheses for a text that is no file.
	/// </summary>
	public readonly string Title;
	public readonly string Contents;
	/// <summary>
	/// Whether the entry is a text of its own rather than the contents of the file named by Title.
	/// </summary>
	public readonly bool IsText;

	public BuildErrorEntry(string title, string contents, bool isText)
	{
		Title = title;
		Contents = contents;
		IsText = isText;
	}
}
