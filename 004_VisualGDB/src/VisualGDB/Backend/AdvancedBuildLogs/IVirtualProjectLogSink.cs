namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// The project (or configure step) that a line of a build log came from.
	/// </summary>
	public interface IVirtualProjectLogSink
	{
		string DisplayName { get; }
	}
}
