/// <summary>
/// The IDE output panes that DebugIntegration.WritePane (and ServiceHost.RaiseNotification) write
/// text to: the package's general pane and the IDE's build pane.
/// </summary>
public enum PaneWriteTarget
{
	General,
	Build,
}
