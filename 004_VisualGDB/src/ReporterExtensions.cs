using System;
using Dravidor.GUI.Portable.Legacy;

public static class ReporterExtensions
{
	/// <summary>
	/// The byte progress of an extraction (done, total), reported as the progress of the current
	/// task; null for no reporter.
	/// </summary>
	public static Action<long, long> ToSimpleReporter(IItemizedProgressReporter reporter)
	{
		if (reporter == null)
			return null;
		return (done, total) => reporter.ReportTaskProgress(done, total, null);
	}
}
