/// <summary>
/// A GDB session that can also start the program without the debugger (RunLaunchCommand) and
/// deploy it first, or whose target memory can be reached while the program runs (LiveMemory,
/// read by the PIO debugger).
/// </summary>
public interface IGdbLaunchSupport
{
	/// <summary>
	/// Reads and writes the target's memory while the program runs (the PIO debugger's registers);
	/// null when the session has no live memory engine.
	/// </summary>
	ILegacyMemoryAccessor LiveMemory { get; }
}
