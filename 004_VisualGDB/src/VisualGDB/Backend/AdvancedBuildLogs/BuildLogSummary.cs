using ZalmeZa.Parsing.BuildLog;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// What a build log holds at one moment: its category, whether it has any line, the messages
	/// it counted and how its step ended.
	/// </summary>
	public class BuildLogSummary
	{
		public BuildLogSummary(BuildLogCategory category, int lineCount, int errors, int warnings, EffectiveBuildStepStatus status, bool wasCanceled)
		{
			Category = category;
			LineCount = lineCount;
			Errors = errors;
			Warnings = warnings;
			Status = status;
			WasCanceled = wasCanceled;
		}

		public BuildLogCategory Category { get; }
		public int LineCount { get; }
		public int Errors { get; }
		public int Warnings { get; }
		public EffectiveBuildStepStatus Status { get; }

		/// <summary>
		/// The step was stopped before it ended.
		/// </summary>
		public bool WasCanceled { get; }

		public bool IsEmpty => LineCount == 0;
		public bool HasErrors => Errors > 0;
		public bool HasWarnings => Warnings > 0;
	}
}
