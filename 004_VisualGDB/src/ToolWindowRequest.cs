using VisualGDB.Add_In;

/// <summary>
/// A request from the tracing backend to show one of the IDE's tool windows
/// (ITracingGUIHost.DisplayView); the derived requests say what the window should show.
/// </summary>
public class ToolWindowRequest
{
	public readonly ToolWindowKind Kind;
	public readonly ToolWindowActivationMode ActivationMode;

	public ToolWindowRequest(ToolWindowKind kind, ToolWindowActivationMode activationMode)
	{
		Kind = kind;
		ActivationMode = activationMode;
	}
}
