using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

/// <summary>
/// The trace that a debug session records while its tracepoints fire.
/// </summary>
internal interface i23
{
	/// <summary>
	/// Returns when the trace reader has processed all the data that the target has sent so far.
	/// </summary>
	void h1_2();

	/// <summary>
	/// The tracepoints of the trace, with the error that setting each one gave.
	/// </summary>
	TracepointGroup[] AllTracepoints { get; }
}
