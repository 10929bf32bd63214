/// <summary>
/// The IDE's disassembly window as DebugIntegration.ShowToolWindow(ToolWindowKind.Disassembly)
/// hands it out.
/// </summary>
public interface DisassemblyWindowBase
{
	/// <summary>
	/// Shows the window unless it is visible already.
	/// </summary>
	void Show4();

	/// <summary>
	/// Scrolls the window to the instruction at the address of the current debug session.
	/// </summary>
	void ShowAddress(ulong address);
}
