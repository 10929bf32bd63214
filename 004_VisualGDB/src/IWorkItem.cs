using System;

/// <summary>
/// A job for BackgroundJobRunner: Run works on the runner's thread; a job that needs the GUI
/// thread afterwards gets CompleteFromGUIThread there. The runner disposes every job it took.
/// </summary>
public interface IWorkItem : IDisposable
{
	bool NeedsGUIThreadCompletion { get; }

	void Run(IWorkProcessor processor);

	void CompleteFromGUIThread();
}
