namespace ZalmeZa.Editor.TextDocumentCommands
{
	/// <summary>
	/// Text edits at the caret or on the selection.
	/// </summary>
	public interface IEditingCommands
	{
		/// <summary>
		/// Typed text replaces the character after the caret instead of being inserted.
		/// </summary>
		bool IsOverwriteMode { get; }

		void ProcessTypedText(ILogWriter context, string text);

		/// <summary>
		/// Deletes the selection, or else one character before (backwards) or after the caret.
		/// </summary>
		void DeleteText(ILogWriter context, bool backwards);

		void CopyToClipboard(ILogWriter context, bool cut);

		void PasteFromClipboard(ILogWriter context);

		void SelectAll(ILogWriter context);

		void ToggleOverwriteMode(ILogWriter context);

		/// <summary>
		/// Tab (indent) or Shift+Tab (unindent).
		/// </summary>
		void HandleTab(ILogWriter context, bool shift);

		/// <summary>
		/// Converts the document's line endings (CRLF, LF) or indentation (tabs, spaces) to the
		/// given kind.
		/// </summary>
		void ChangeLineClass(ILogWriter context, ContentKind kind);
	}
}
