using System;

/// <summary>
/// Runs the work of one stage of a background task, and writes to the task's log.
/// </summary>
public static class StageRunner
{
	/// <summary>
	/// Runs the action as the given stage. A failure is logged and marks the stage as failed; the
	/// result says whether the action succeeded.
	/// </summary>
	public static bool RunProcessingItem(ProgressItem item, Action action)
	{
		using (var tracker = item.CreateStatusTracker())
		{
			try
			{
				action();
				return true;
			}
			catch (Exception ex)
			{
				tracker.Fail();
				item.Reporter?.AppendLogLine(item.Title + ": " + ex.Message);
				Diagnostics2.Log.Error(ex, item.Title);
				return false;
			}
		}
	}

	/// <summary>
	/// Hidden lines go to the log only; the others are also shown as the current stage's text.
	/// </summary>
	public static void Log(ProgressContext progress, string line, VisibilityLevel level)
	{
		progress.Log(line);
		if (level > VisibilityLevel.Hidden)
			progress.Reporter?.ReportTaskProgress(line);
	}
}
