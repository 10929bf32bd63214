/// <summary>
/// The AI's edits of one file, computed against its document but not made yet
/// (AIEditSession applies the edits of all files of a step only once every file has been
/// checkpointed, so that a failure leaves no document half-changed); the file's tab shows them.
/// </summary>
public interface PendingEdit
{
	/// <summary>
	/// Makes the edits in the document.
	/// </summary>
	void Apply();
}
