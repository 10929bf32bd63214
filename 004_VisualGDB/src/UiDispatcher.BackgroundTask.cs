using System;
using System.ComponentModel;
using System.Threading;
using MeldeTia.Tasks;

public abstract partial class UiDispatcher
{
	/// <summary>
	/// Work that runs on a background thread while a view shows its status: progress reports and
	/// the end of the work reach the view through the dispatcher's thread.
	/// </summary>
	public abstract class BackgroundTask : IRunningTask, BuildOptions
	{
		readonly UiDispatcher _Dispatcher;
		readonly ManualResetEvent _Finished = new ManualResetEvent(false);
		bool _IsRunning;
		volatile bool _CompletionReported;
		StatusReport _StatusMessage;

		protected BackgroundTask(UiDispatcher dispatcher)
		{
			_Dispatcher = dispatcher;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public UiDispatcher GuiInvoker => _Dispatcher;

		public bool IsRunning => _IsRunning;

		public StatusReport StatusMessage => _StatusMessage;

		/// <summary>
		/// Set by Cancel; the work checks it and stops.
		/// </summary>
		public bool CancelRequested { get; private set; }

		bool BuildOptions.CancellationToken => CancelRequested;

		public void Cancel()
		{
			CancelRequested = true;
		}

		public bool TryWait(int timeout) => _Finished.WaitOne(timeout);

		/// <summary>
		/// Runs ExecuteRun on a background thread. A failure ends the task with the error as its
		/// status and is passed to OnFailed on the dispatcher's thread; work that returns without
		/// reporting its completion ends with no status.
		/// </summary>
		public void Start()
		{
			_IsRunning = true;
			OnPropertyChanged(nameof(IsRunning));
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					ExecuteRun();
					if (!_CompletionReported)
						ReportCompletion(null);
				}
				catch (Exception ex)
				{
					ReportCompletion(new StatusReport(ex));
					_Dispatcher.InvokeAsync(() => OnFailed(ex));
				}
			});
		}

		protected abstract void ExecuteRun();

		/// <summary>
		/// Shows the status of the running work (on the dispatcher's thread).
		/// </summary>
		public void ReportProgress(StatusReport report)
		{
			_Dispatcher.InvokeAsync(() =>
			{
				SetStatus(report);
				OnProgressReport(report);
			});
		}

		void BuildOptions.ReportStatus(StatusReport status) => ReportProgress(status);

		/// <summary>
		/// Ends the task with the final status; null when there is nothing to show.
		/// </summary>
		public void ReportCompletion(StatusReport status)
		{
			_CompletionReported = true;
			_Dispatcher.InvokeAsync(() =>
			{
				SetStatus(status);
				_IsRunning = false;
				OnPropertyChanged(nameof(IsRunning));
				_Finished.Set();
			});
		}

		protected virtual void OnProgressReport(StatusReport report)
		{
		}

		protected virtual void OnFailed(Exception ex)
		{
		}

		void SetStatus(StatusReport status)
		{
			_StatusMessage = status;
			OnPropertyChanged(nameof(StatusMessage));
		}

		void OnPropertyChanged(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}
	}

	/// <summary>
	/// Called on the dispatcher's thread once the work of RunBackgroundTaskWithInvokedCompleter
	/// ended, with its result or the error it threw.
	/// </summary>
	public delegate void Completer<T>(BackgroundTask task, T result, Exception error);

	/// <summary>
	/// Runs the work on a background thread, then the completer on this dispatcher's thread. The
	/// task shows initialStatus until the work reports progress; it ends when the completer has
	/// run, with the status the completer reports (or none).
	/// </summary>
	public IRunningTask RunBackgroundTaskWithInvokedCompleter<T>(Func<BackgroundTask, T> work, Completer<T> completer, StatusReport initialStatus)
	{
		var task = new DelegateTask<T>(this, work, completer);
		if (initialStatus != null)
			task.ReportProgress(initialStatus);
		task.Start();
		return task;
	}

	/// <summary>
	/// Runs the work on a background thread; the task shows initialStatus until the work reports
	/// progress, and the work checks the task it is handed for cancellation.
	/// </summary>
	public IRunningTask RunAsync(Action<BackgroundTask> work, StatusReport initialStatus) =>
		RunBackgroundTaskWithInvokedCompleter<bool>(task => { work(task); return true; }, null, initialStatus);

	class DelegateTask<T> : BackgroundTask
	{
		readonly UiDispatcher _Dispatcher;
		readonly Func<BackgroundTask, T> _Work;
		readonly Completer<T> _Completer;

		public DelegateTask(UiDispatcher dispatcher, Func<BackgroundTask, T> work, Completer<T> completer) : base(dispatcher)
		{
			_Dispatcher = dispatcher;
			_Work = work;
			_Completer = completer;
		}

		protected override void ExecuteRun()
		{
			T result = default(T);
			Exception error = null;
			try
			{
				result = _Work(this);
			}
			catch (Exception ex)
			{
				error = ex;
			}
			_Dispatcher.InvokeSync(() =>
			{
				_Completer?.Invoke(this, result, error);
				return true;
			});
		}
	}
}
