using System;
using System.Threading;

/// <summary>
/// GDB has bound or rebound breakpoints (a shared library was loaded). While the event is
/// handled the program stays stopped; a handler that reports the new bindings to the IDE calls
/// MarkDeferred and runs Continuation once the IDE has taken them, which lets the program go on.
/// </summary>
public class BreakpointsChangedEventArgs : EventArgs
{
	public readonly GdbSession2.BreakpointManager.Breakpoint2[] Items;
	readonly CompletionHandle m_Hold;
	int m_Released;

	public BreakpointsChangedEventArgs(GdbSession2.BreakpointManager.Breakpoint2[] items, CompletionHandle hold)
	{
		Items = items;
		m_Hold = hold;
	}

	public bool Deferred { get; private set; }

	/// <summary>
	/// null when GDB does not hold the program for the change.
	/// </summary>
	public Action Continuation => m_Hold == null ? null : Release;

	public void MarkDeferred()
	{
		Deferred = true;
	}

	internal void Release()
	{
		if (Interlocked.Exchange(ref m_Released, 1) == 0)
			m_Hold?.Dispose();
	}
}
