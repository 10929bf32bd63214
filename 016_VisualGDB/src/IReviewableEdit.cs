/// <summary>
/// One AI edit of a document under review (ChangesetTagger's added block, removed lines or
/// changed characters): done once confirmed or reverted.
/// </summary>
public interface IReviewableEdit
{
	bool IsDisposed { get; }

	/// <summary>
	/// Raised when the edit is done.
	/// </summary>
	event SenderEventHandler<IReviewableEdit, EditStateEventArgs> Changed;

	IReviewableEditCopy CreateDetail();

	/// <summary>
	/// Confirms the edit: it stays in the text.
	/// </summary>
	void Release();

	/// <summary>
	/// Drops the edit from the review.
	/// </summary>
	void Remove();
}
