/// <summary>
/// Receives what a synchronization reports: its progress, its warnings and its internal events,
/// and chooses the permissions of the files it copies.
/// </summary>
public interface ISyncReporter
{
	IFileModeProvider FileModeManager { get; }
	void LogInternalEvent(SyncInternalEvent e);
	/// <summary>
	/// May throw OperationCanceledException to stop the synchronization.
	/// </summary>
	void OnProgressUpdated(ProgressEventArgs e);
	void OnWarning(SyncWarningEventArgs e);
}
