/// <summary>
/// What a background job (a build, a parse of the prompt, an editor query, the download of an
/// SDK list) hands to the work it runs: the work reports its status through it. A task started
/// by UiDispatcher.RunAsync is one; a job that runs its own thread implements it itself.
/// </summary>
public interface BuildOptions
{
	/// <summary>
	/// Shows the status of the running work (a text and its progress).
	/// </summary>
	void ReportStatus(StatusReport status);

	/// <summary>
	/// Set once the work is no longer wanted; the work checks it and stops.
	/// </summary>
	bool CancellationToken { get; }
}
