using System;

/// <summary>
/// The job that a code-model lookup runs for (ErrorSetProvider.ResolveSymbols; the prompt
/// editor's parse job): the dispatcher of the thread that the job's results go back to, and the
/// scheduling of work that the job may ask to cancel.
/// </summary>
public interface ParseJobInterface
{
	UiDispatcher Dispatcher { get; }

	/// <summary>
	/// Schedules work on behalf of the job; cancelWorkRequested is called when the job wants the
	/// work stopped. Disposing the result ends the scheduled work; null when nothing was scheduled.
	/// </summary>
	IDisposable ScheduleWork(Action cancelWorkRequested, bool cancellable = false);
}
