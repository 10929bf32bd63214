/// <summary>
/// A debug session that records a trace (a /trace run or a tracing session of the IDE).
/// </summary>
internal interface ITracingDebugSession : IDebugCustomizationService
{
	/// <summary>
	/// The trace that the session records.
	/// </summary>
	ITraceRecording Trace { get; }
}
