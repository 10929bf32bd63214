/// <summary>
/// The IDE output panes that DebugIntegration.BeginPaneScope opens a scope on: the package's
/// general pane and its GDB log pane.
/// </summary>
public enum PaneKind
{
	General,
	GdbLog,
}
