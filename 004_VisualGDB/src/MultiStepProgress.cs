/*
 * Keeps a lock-guarded list of queued tasks and announces additions to the UI, while tracking one
 * running task and a sticky cancel flag that stops it and any task set later.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tasks;

public class MultiStepProgress : ObservableBase, OutputSink
{
	readonly UiDispatcher _Dispatcher;
	IRunningTask _BackgroundTask;
	bool _AllTasksCanceled;
	readonly List<QueuedTask> _Outstanding = new List<QueuedTask>();

	public MultiStepProgress(UiDispatcher dispatcher)
	{
		this._Dispatcher = dispatcher;
	}
	public QueuedTask[] Tasks
	{
		get
		{
			lock(_Outstanding)
				return _Outstanding.ToArray();
		}
	}

	public void Enqueue(QueuedTask provider)
	{
		lock (_Outstanding)
			_Outstanding.Add(provider);
		// The notification is posted only after the lock is released, so the UI update is not
		// started while the list is held.
		_Dispatcher.InvokeAsync(RaiseTasksChanged, DispatchPriority.Background);
	}

	public bool IsCancelled { get { return _AllTasksCanceled; } }

	internal void SetRunningTask(IRunningTask task)
	{
		this._BackgroundTask = task;
		// A cancel requested earlier is applied to every task set after it.
		if (_BackgroundTask != null && _AllTasksCanceled)
			_BackgroundTask.Cancel();
	}

	internal void Cancel()
	{
		_AllTasksCanceled = true;
		if (_BackgroundTask != null)
			_BackgroundTask.Cancel();
	}

	void RaiseTasksChanged()
	{
		OnPropertyChanged(nameof(Tasks));
	}
}
