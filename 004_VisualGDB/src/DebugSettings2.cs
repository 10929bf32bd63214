using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// The chronometer of an embedded debug session (IDebugController.Settings): how many clock cycles
/// the target has run, as its cycle counter stood at the last stop. The session tells it of every
/// stop (TargetNotHung); it reads the counter then, and counts on across the counter's 32-bit
/// wrap, so that integration tests can measure the cycles between two stops.
/// </summary>
internal class DebugSettings2
{
	readonly string _CounterExpression;
	uint? _LastCounterValue;

	/// <summary>
	/// Shows a number of cycles in the target's own time unit; null where there is none.
	/// </summary>
	public readonly IRealTimeTimeUnit _CustomTicksFormatter;

	public ulong CurrentTicks { get; private set; }

	/// <summary>
	/// counterExpression is what GDB evaluates to read the target's cycle counter.
	/// </summary>
	public DebugSettings2(string counterExpression, IRealTimeTimeUnit customTicksFormatter)
	{
		_CounterExpression = counterExpression;
		_CustomTicksFormatter = customTicksFormatter;
	}

	/// <summary>
	/// The target has stopped (so it runs no more cycles until resumed): the counter is read. A
	/// counter that cannot be read leaves CurrentTicks as it was.
	/// </summary>
	public void TargetNotHung(GdbSession2 session, ItemEventArgs stop)
	{
		if (!session.TryEvaluateAddress(_CounterExpression, out ulong value))
			return;

		uint counter = (uint)value;
		if (_LastCounterValue.HasValue)
			CurrentTicks += unchecked(counter - _LastCounterValue.Value);
		else
			CurrentTicks = counter;
		_LastCounterValue = counter;
	}
}
