/// <summary>
/// The trace that a debug session records while its tracepoints fire; at run time it is also the
/// trace viewing session (ITraceViewingSession) that lists them.
/// </summary>
internal interface ITraceRecording
{
	/// <summary>
	/// Returns when the trace reader has processed all the data that the target has sent so far.
	/// </summary>
	void WaitForPendingData();
}
