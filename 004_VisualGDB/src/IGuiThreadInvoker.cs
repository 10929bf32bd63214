using System;

/// <summary>
/// Runs code on the GUI thread on behalf of a background job (a progress reporter that has a
/// window, or one that runs everything inline where there is none).
/// </summary>
public interface IGuiThreadInvoker
{
	/// <summary>
	/// Runs the callback on the GUI thread, waits for it and returns its result.
	/// </summary>
	_Result InvokeGUIAction<_Result>(ResultCallback2<_Result> callback);

	/// <summary>
	/// Queues the action for the GUI thread and returns without waiting.
	/// </summary>
	void QueueGUIAction(Action action);
}
