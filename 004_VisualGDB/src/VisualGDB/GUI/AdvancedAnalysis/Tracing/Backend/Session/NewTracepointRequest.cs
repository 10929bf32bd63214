namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// What the user asked for when starting to add tracepoints.
	/// </summary>
	public class NewTracepointRequest
	{
	}
}
