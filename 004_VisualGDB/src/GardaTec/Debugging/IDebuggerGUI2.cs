using GardaTec.Debugging.ToolWindows;

namespace GardaTec.Debugging
{
	/// <summary>
	/// The IDE's side of the debugger's popups: it opens one of the debugger's portable tool
	/// windows (creating it on first use) and gives the window's model (IPortableToolWindow). The
	/// IDE hands it in.
	/// </summary>
	public interface IDebuggerGUI2
	{
		IPortableToolWindow OpenPortableToolWindow(PortableDebugToolWindowType type);
	}
}
