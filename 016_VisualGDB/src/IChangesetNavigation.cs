using System;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// What the changeset review bar above an edited document (ChangesetNavigationBar) shows and
/// commands: the document, the number of AI edits still to review, going to the previous or next
/// edit, reverting the edits at the caret and confirming all of them.
/// </summary>
public interface IChangesetNavigation
{
	string DisplayName { get; }

	bool IsHighlighted { get; set; }

	int EditCount { get; }

	/// <summary>
	/// Raised when the name or the edit count changed.
	/// </summary>
	event EventHandler ContentChanged;

	/// <summary>
	/// Raised when the bar must be laid out again.
	/// </summary>
	event EventHandler LayoutInvalidated;

	/// <summary>
	/// Reverts the edits at the caret or in the selection (applyToText: also in the document's text).
	/// </summary>
	void RevertEdits(bool applyToText);

	void RaiseAction(SessionEndReason action);

	/// <summary>
	/// Moves the caret to the next edit after the position (the caret when null), or to the one
	/// before it, wrapping around at the ends.
	/// </summary>
	void NavigateTo(bool backwards, SourceCoordinates? position = null);
}
