/*
 * Depth to which a variable is traced: none, shallow or deep.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{

	public enum VariableTraceMode
	{
		None,
		Shallow,
		Deep,
	}
}
