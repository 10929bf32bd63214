namespace ZalmeZa.Editor.TextDocumentCommands
{
	/// <summary>
	/// Moves the view without moving the caret.
	/// </summary>
	public interface IDocumentViewCommands
	{
		/// <summary>
		/// Scrolls by a number of lines, negative toward the start.
		/// </summary>
		void ScrollLines(ILogWriter context, int delta);
	}
}
