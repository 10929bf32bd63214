/*
 * Lists the views the Clang diagnostics window can switch between.
 */
namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	public enum ClangDiagnosticsViewMode
	{
		EngineLog,
		ProjectStatus,
		RemoteFSStatus,
	}
}
