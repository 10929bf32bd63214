using System.Threading;

namespace Dravidor.GUI.Portable.Legacy
{
	/// <summary>
	/// Reports the progress of an operation made of several tasks (the stages shown in a progress
	/// window), one task after another, with a log below them.
	/// </summary>
	public interface IItemizedProgressReporter
	{
		/// <summary>
		/// The task that is running now, counted from 0.
		/// </summary>
		int CurrentStage { get; set; }

		void ReportTaskProgress(string text = null);
		void ReportTaskProgress(long done, long total, string text = null);

		/// <summary>
		/// Ends the current task; the next one becomes current.
		/// </summary>
		void ReportTaskCompletion(bool success = true);
		void SkipCurrentTask();
		void FlagTaskAsSkipped(int index);

		void AppendLogLine(string line);

		bool IsAborted { get; }
		/// <summary>
		/// Raised when the user aborts the operation.
		/// </summary>
		event ThreadStart Aborted;
		/// <summary>
		/// Whether an aborted operation throws at its next progress report.
		/// </summary>
		bool ThrowIfCanceled { get; set; }
	}
}
