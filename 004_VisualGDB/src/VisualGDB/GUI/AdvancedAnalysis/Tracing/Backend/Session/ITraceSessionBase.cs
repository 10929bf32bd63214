namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// Common base of the trace sessions (viewing a recorded trace or tracing a live target).
	/// </summary>
	public interface ITraceSessionBase
	{
	}
}
