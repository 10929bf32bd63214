/// <summary>
/// Debugger views that the debugger's tool windows and pages ask the IDE to show.
/// </summary>
public enum DebuggerGuiCommand
{
	ShowCallStack,
	Threads,
	Locals,
	Autos,
}
