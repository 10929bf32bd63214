using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// One thread of an RTOS as a thread plug-in reports it, shown by the debugger as a thread of
	/// its own.
	/// </summary>
	public interface IVirtualThread
	{
		string Name { get; }
		/// <summary>
		/// The thread's ID in the debugger's thread list; unique among the provider's threads.
		/// </summary>
		int UniqueID { get; }
		/// <summary>
		/// The thread that runs on the CPU now: its registers are the live ones.
		/// </summary>
		bool IsCurrentlyExecuting { get; }
		/// <summary>
		/// The registers saved when the thread was switched out, by register name ("pc", "sp",
		/// "r0", ...); null for an executing thread.
		/// </summary>
		IEnumerable<KeyValuePair<string, ulong>> GetSavedRegisters();
	}
}
