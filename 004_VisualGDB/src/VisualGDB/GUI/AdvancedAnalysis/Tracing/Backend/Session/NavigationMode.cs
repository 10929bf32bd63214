/*
 * Modes of moving through trace events; only Default exists.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public enum NavigationMode
	{
		Default,
	}
}
