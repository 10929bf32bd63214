/// <summary>
/// The IDE's side of the debugger's views: the debugger's tool windows and pages ask it to show
/// the IDE's other debugger windows and the code of a frame. The IDE that opens them hands it in.
/// </summary>
public interface DebuggerGuiService
{
	void ShowToolWindow(DebuggerGuiCommand command);

	/// <summary>
	/// Opens the frame's source at its line (Source), its instructions (Disassembly), or the
	/// source where it has one and the instructions otherwise (Default).
	/// </summary>
	void ShowFrameLocation(DebugStackFrame frame, FrameActivationMode mode);

	/// <summary>
	/// Opens the source file at the line (the tracepoint list goes to a tracepoint's tag so).
	/// </summary>
	void NavigateToLocation(VisualGDBExtensibility.FileAndLine location);
}
