namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// Memory as a memory view shows it: the debugged program's memory or a captured buffer.
	/// </summary>
	public interface IDebugMemoryDocument : IViewDocument, IRefreshable2
	{
		/// <summary>
		/// The contents are read again each time the program stops.
		/// </summary>
		bool UpdateOnDebuggerEvents { get; set; }

		string FormatAddress(ulong address);
	}
}
