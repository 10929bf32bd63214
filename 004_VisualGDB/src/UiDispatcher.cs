using System;
using System.Threading;

/// <summary>
/// Runs code on the thread that owns a user interface; the GUI invokers and the inline one for
/// hosts without a GUI derive from it.
/// </summary>
public abstract partial class UiDispatcher
{
	/// <summary>
	/// Whether dispatched code runs at once on the calling thread.
	/// </summary>
	public virtual bool IsSynchronous => false;

	/// <summary>
	/// Whether the calling thread is the dispatcher's own.
	/// </summary>
	public virtual bool CheckAccess() => true;

	/// <summary>
	/// Throws when called from a thread other than the dispatcher's own.
	/// </summary>
	public void VerifyAccess()
	{
		if (!CheckAccess())
			throw new InvalidOperationException("This call must be made on the user interface thread");
	}

	protected abstract void BeginInvoke(Action aWhat, DispatchPriority priority);
	protected abstract object Invoke(Func<object> aWhat);

	/// <summary>
	/// Queues the action and returns without waiting for it.
	/// </summary>
	public void InvokeAsync(Action action, DispatchPriority priority = DispatchPriority.Normal) => BeginInvoke(action, priority);

	/// <summary>
	/// Runs the function on the GUI thread and waits for its result.
	/// </summary>
	public T InvokeSync<T>(Func<T> func) => (T)Invoke(() => func());

	ILogger _Logger;

	/// <summary>
	/// The log that takes the failures of background actions nobody else handles.
	/// </summary>
	public void SetLogger(ILogger logger)
	{
		_Logger = logger;
	}

	/// <summary>
	/// Runs the action on a pool thread and returns at once; an exception that the action throws
	/// goes to onError (to the dispatcher's log where there is none).
	/// </summary>
	public void RunInBackground(Action action, Action<Exception> onError)
	{
		ThreadPool.QueueUserWorkItem(_ =>
		{
			try
			{
				action();
			}
			catch (Exception ex)
			{
				if (onError != null)
					onError(ex);
				else
					_Logger?.LogException(ex, "a background action failed");
			}
		});
	}

	/// <summary>
	/// A timer that calls the handler on the dispatcher's thread every interval milliseconds (once
	/// unless repeat is set); null where the dispatcher cannot run timers.
	/// </summary>
	public virtual ITimer CreateTimer(double interval, EventHandler handler, bool repeat) => null;
}
