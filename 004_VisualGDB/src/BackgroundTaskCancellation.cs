/// <summary>
/// A background task's cancellation as the IDE's searches check it (ErrorReportingContext).
/// </summary>
internal class BackgroundTaskCancellation : ErrorReportingContext
{
	readonly UiDispatcher.BackgroundTask _Task;

	public BackgroundTaskCancellation(UiDispatcher.BackgroundTask task) => _Task = task;

	public bool IsCancellationRequested() => _Task?.CancelRequested ?? false;
}
