using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The text of one terminal buffer as the host control keeps it: lines without their breaks.
	/// </summary>
	public interface IEditableDocument2
	{
		int LineCount { get; }
		string GetLine(int line);
		void ReplaceLineSubstring(SourceCoordinates start, int rangeLength, string newText);
		void InsertText(SourceCoordinates position, string newText);
		void RemoveLines(int line, int lineCount);
		void AppendLine(string line);
		void ResetContent();

		/// <summary>
		/// Makes the control show this document (the terminal switches between its main and
		/// alternate screen).
		/// </summary>
		void Activate();
	}
}
