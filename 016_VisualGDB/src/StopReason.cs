/// <summary>
/// Why the program stopped, and on which thread; the engine sends a different IDE event for each
/// kind.
/// </summary>
public abstract class StopReason
{
	public readonly int ThreadId;

	protected StopReason(int threadId)
	{
		ThreadId = threadId;
	}

	/// <summary>
	/// The program has exited: the session ends.
	/// </summary>
	public class Exited : StopReason
	{
		public Exited(int threadId) : base(threadId) { }
	}

	/// <summary>
	/// A breakpoint was hit; Breakpoint is the object the engine keeps for it (the GDB
	/// breakpoint's Tag), or the GDB breakpoint when it has none; Address is where (null when GDB
	/// did not say), which picks the bound location of a breakpoint with several.
	/// </summary>
	public class BreakpointHit : StopReason
	{
		public readonly object Breakpoint;
		public readonly ulong? Address;

		public BreakpointHit(int threadId, object breakpoint, ulong? address) : base(threadId)
		{
			Breakpoint = breakpoint;
			Address = address;
		}
	}

	/// <summary>
	/// A signal stopped the program; Message is GDB's description of it.
	/// </summary>
	public class Signal : StopReason
	{
		public readonly string Message;

		public Signal(int threadId, string message) : base(threadId)
		{
			Message = message;
		}
	}

	public class StepComplete : StopReason
	{
		public StepComplete(int threadId) : base(threadId) { }
	}

	public class EntryPoint : StopReason
	{
		public EntryPoint(int threadId) : base(threadId) { }
	}

	/// <summary>
	/// Any other stop (an interrupt, a shared library event).
	/// </summary>
	public class Break : StopReason
	{
		public Break(int threadId) : base(threadId) { }
	}
}
