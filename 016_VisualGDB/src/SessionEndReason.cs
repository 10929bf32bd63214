/// <summary>
/// Why the review of the AI's edits in a document ended (ChangesetTagger.ChangesetSession's
/// ActionRaised and SecondaryActionRaised): the document's edit session then lets go of the
/// document, and after the secondary action also puts back the text from before the edits.
/// </summary>
public enum SessionEndReason
{
	/// <summary>
	/// Every edit was confirmed (all confirmed on save) or the last one was reverted.
	/// </summary>
	Completed,
}
