/// <summary>
/// The IDE's side of the debugger's views: the debugger's tool windows and pages ask it to show
/// the IDE's other debugger windows. The IDE that opens them hands it in.
/// </summary>
public interface DebuggerGuiService
{
	void ShowToolWindow(DebuggerGuiCommand command);
}
