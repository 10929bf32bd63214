using System.Collections.Generic;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// What a background task started by RunItemizedBackgroundTask reports through: the reporter of
/// its progress window, to which its stages are bound.
/// </summary>
public class ProgressContext
{
	public readonly IItemizedProgressReporter Reporter;
	public readonly TaskState TaskInstance;

	public ProgressContext(IItemizedProgressReporter reporter, IList<ProgressItem> items)
	{
		Reporter = reporter;
		TaskInstance = new TaskState(reporter);
		for (int i = 0; i < items.Count; i++)
			items[i].Bind(reporter, i);
	}

	/// <summary>
	/// The running task as a whole: stages found only while it runs, and its overall status.
	/// </summary>
	public class TaskState
	{
		readonly IItemizedProgressReporter _Reporter;

		internal TaskState(IItemizedProgressReporter reporter)
		{
			_Reporter = reporter;
		}

		/// <summary>
		/// The stages run as parts of the placeholder stage (they report through its row).
		/// </summary>
		public void AddSubTasks(ProgressItem placeholder, ProgressItem[] items)
		{
			foreach (var item in items)
				item.BindAsPartOf(placeholder);
		}

		public void SetStatus(StatusReport status)
		{
			if (status?.Text != null)
				_Reporter?.AppendLogLine(status.Text);
		}
	}

	public void Log(string line)
	{
		Reporter?.AppendLogLine(line);
	}

	public void ReportProgress(long done, long total, string text = null)
	{
		Reporter?.ReportTaskProgress(done, total, text);
	}
}
