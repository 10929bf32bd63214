using System.Collections.Generic;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// What a background task started by RunItemizedBackgroundTask reports through: the reporter of
/// its progress window, to which its stages are bound.
/// </summary>
public class ProgressContext
{
	public readonly IItemizedProgressReporter Reporter;

	public ProgressContext(IItemizedProgressReporter reporter, IList<ProgressItem> items)
	{
		Reporter = reporter;
		for (int i = 0; i < items.Count; i++)
			items[i].Bind(reporter, i);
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
