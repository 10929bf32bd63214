using ZalmeZa.FileFormats.TraceFiles;

/// <summary>
/// A tracepoint of a trace session, as its tracepoint collection lists it.
/// </summary>
public interface TracepointGroup
{
	/// <summary>
	/// The tracepoint as it stands on the target: its state, event count and the error that
	/// setting it gave.
	/// </summary>
	ILiveTracepoint i_2 { get; }

	/// <summary>
	/// Where the tracepoint stands, as shown to the user.
	/// </summary>
	string u { get; }

	/// <summary>
	/// Set by the user to leave the tracepoint's events out of the event lists.
	/// </summary>
	bool ShouldHideEvents { get; set; }

	/// <summary>
	/// The level that the tracepoint's definition gives it, or null.
	/// </summary>
	TracepointLevelName LevelString { get; }

	/// <summary>
	/// The tracepoint's ID, that its recorded events and its name overrides refer to.
	/// </summary>
	PersistentTracepointLocation TracepointID { get; }

	/// <summary>
	/// The tracepoint's own description, or null.
	/// </summary>
	string Description { get; }

	/// <summary>
	/// The expression that the tracepoint watches, or null for a tracepoint at a code location.
	/// </summary>
	LinkedExpressionInfo LinkedExpressionInfo { get; }
}
