namespace ZalmeZa.Editor.TextDocumentCommands
{
	/// <summary>
	/// Caret and selection moves. Each takes the log context of the action; extendSelection keeps
	/// the selection's anchor and moves its other end.
	/// </summary>
	public interface ISelectionCommands
	{
		/// <summary>
		/// Moves the caret to a position of the view (viewMode: which pane of a split view it is
		/// in). With enableCaretsAtInvisibleCharacters the caret may stand past the end of the text
		/// (a terminal's caret).
		/// </summary>
		void GoToVisualPosition(ILogWriter context, CharPosition position, ThreadPriority viewMode, bool extendSelection, bool enableCaretsAtInvisibleCharacters);

		/// <summary>
		/// Selects the word at the position (a double click).
		/// </summary>
		void SelectCurrentWordEx(ILogWriter context, CharPosition position, bool enableCaretsAtInvisibleCharacters);

		/// <summary>
		/// One step of the caret: a character left or right, a line up or down, a page, the start or
		/// end of the line or of the document.
		/// </summary>
		void GoToRelativePosition(ILogWriter context, RelativePositionType direction, bool extendSelection);
	}
}
