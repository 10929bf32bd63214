/// <summary>
/// An open editor whose text has not been saved: the code-sense project reads the text from it when
/// it flushes unsaved contents, and hands the text back once it has been taken.
/// </summary>
public interface UnsavedFileContent
{
	/// <summary>
	/// The current text, or null when it could not be read.
	/// </summary>
	string GetContent();

	void Apply(string content);
}
