using System;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// One stage of a background task shown in a progress window. While the task runs, the stage is
/// bound to the task's reporter; a status tracker marks it as running and, when disposed, as done.
/// </summary>
public class ProgressItem
{
	public readonly string Title;

	IItemizedProgressReporter _Reporter;
	int _Index;
	bool _IsPart;

	public ProgressItem(string title)
	{
		Title = title;
	}

	internal void Bind(IItemizedProgressReporter reporter, int index)
	{
		_Reporter = reporter;
		_Index = index;
	}

	internal void BindAsPartOf(ProgressItem stage)
	{
		_Reporter = stage._Reporter;
		_Index = stage._Index;
		_IsPart = true;
	}

	public IItemizedProgressReporter Reporter => _Reporter;

	/// <summary>
	/// Makes this stage the current one. Disposing the tracker completes the stage, as failed if
	/// Fail was called.
	/// </summary>
	public StatusTracker CreateStatusTracker()
	{
		if (_Reporter != null)
			_Reporter.CurrentStage = _Index;
		return new StatusTracker(this);
	}

	/// <summary>
	/// Runs the action as this stage. A failure marks the stage as failed and is thrown on; the
	/// result is false when the user aborted the operation meanwhile.
	/// </summary>
	public bool DoOrThrow(Action action)
	{
		using (var tracker = CreateStatusTracker())
		{
			try
			{
				action();
			}
			catch
			{
				tracker.Fail();
				throw;
			}
		}
		return _Reporter == null || !_Reporter.IsAborted;
	}

	public class StatusTracker : IDisposable
	{
		readonly ProgressItem _Item;
		bool _Failed, _Disposed;

		internal StatusTracker(ProgressItem item)
		{
			_Item = item;
		}

		public void Fail()
		{
			_Failed = true;
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			var reporter = _Item._Reporter;
			if (reporter == null || reporter.CurrentStage != _Item._Index)
				return;
			if (_Item._IsPart)
				reporter.ReportTaskProgress(_Item.Title + (_Failed ? " failed" : " done"));
			else
				reporter.ReportTaskCompletion(!_Failed);
		}
	}
}
