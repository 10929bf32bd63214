using System;

/// <summary>
/// How a document that an AI session opens for editing shows the review of the AI's changes
/// (IDocumentHost.OpenDocument; part 016's changeset review bar): the session's own elements at
/// the two ends of the bar above the editor, and the question asked before the user redoes the
/// AI's edits after going back past them. Null when the session adds nothing to the bar.
/// </summary>
public interface CreateOptions
{
	/// <summary>
	/// The elements that the review bar shows at its left and right ends.
	/// </summary>
	ReviewBarElements BarElements { get; }

	/// <summary>
	/// Raised when BarElements changes; the bar then shows the new elements.
	/// </summary>
	event EventHandler BarElementsChanged;

	/// <summary>
	/// Asks, through the prompt, whether the AI's edits may be redone after the document went
	/// back past them: true to redo, false or null (cancelled) to keep the document as it is.
	/// </summary>
	bool? ConfirmRevert(IUserPrompt prompt);
}
