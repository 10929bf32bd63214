namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting
{
	/// <summary>
	/// A variable (or member of one) as recorded in a trace event.
	/// </summary>
	public class RecordedVariableNode
	{
	}
}
