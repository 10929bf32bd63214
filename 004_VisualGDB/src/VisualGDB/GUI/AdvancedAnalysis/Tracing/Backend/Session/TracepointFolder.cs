namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A folder of the tracepoint tree of a session.
	/// </summary>
	public class TracepointFolder
	{
	}
}
