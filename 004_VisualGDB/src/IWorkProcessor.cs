/// <summary>
/// The runner's view of one running job, handed to IWorkItem.Run: IsReady turns true when the job
/// was cancelled or replaced, and the job polls it to stop early.
/// </summary>
public interface IWorkProcessor : IReadyState
{
	/// <summary>
	/// True when the job replaced an earlier one that had not finished.
	/// </summary>
	bool HasPredecessor { get; }

	/// <summary>
	/// Lets the jobs queued with JobStartMode.Append run once this one is done.
	/// </summary>
	void Complete();
}
