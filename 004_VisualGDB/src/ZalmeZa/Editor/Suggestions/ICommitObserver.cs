namespace ZalmeZa.Editor.Suggestions
{
	/// <summary>
	/// A completion entry that is told when the user commits it, before its text goes into the
	/// editor (006 CodeCompletionSource's TryCommit).
	/// </summary>
	public interface ICommitObserver
	{
		void OnCommitted();
	}
}
