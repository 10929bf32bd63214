namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// The debugger's portable tool windows; each one's icon is looked up by its value.
	/// </summary>
	[MeldeTia.Settings.IconEnum("Debugger/Tool Windows", 16)]
	public enum PortableDebugToolWindowType
	{
		CallStack,
		Threads,
		Graphs,
		Tracepoints,
	}
}
