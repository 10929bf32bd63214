using System.Net;
using Dravidor.GUI.Portable.Legacy;
using ZalmeZa.Building;

/// <summary>
/// Hands the output lines of a tool and the progress of a download to an itemized progress
/// reporter.
/// </summary>
public class ProgressBridge
{
	readonly IItemizedProgressReporter _Reporter;

	public ProgressBridge(IItemizedProgressReporter reporter)
	{
		_Reporter = reporter;
	}

	/// <summary>
	/// Matches <see cref="OutputLineHandler"/>: every line goes to the reporter's log.
	/// </summary>
	public void Log(string line, OutputLineType type)
	{
		_Reporter?.AppendLogLine(line);
	}

	public void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
	{
		_Reporter?.ReportTaskProgress(e.BytesReceived, e.TotalBytesToReceive);
	}
}
