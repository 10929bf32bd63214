/// <summary>
/// The text of a document open in the IDE's editor (DebugIntegration.OpenDocument), read and
/// changed line by line through its view; lines are 0-based.
/// </summary>
public interface TextViewAccess
{
	string GetText();

	string[] GetLines();

	string GetLine(int line);

	void SetLine(int line, string text);

	void ReplaceLine(int line, string text);

	void InsertLine(int line, string text);

	void ReplaceLines(int firstLine, int count, string[] newLines);

	/// <summary>
	/// Saves the document to its file.
	/// </summary>
	void SaveText();
}
