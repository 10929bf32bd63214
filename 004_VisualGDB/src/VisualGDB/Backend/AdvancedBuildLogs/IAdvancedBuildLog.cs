namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// A build or configuration log as the build-log window and the IDE's reactions to a build see
	/// it: what the log holds so far.
	/// </summary>
	public interface IAdvancedBuildLog
	{
		BuildLogSummary Summary { get; }
	}
}
