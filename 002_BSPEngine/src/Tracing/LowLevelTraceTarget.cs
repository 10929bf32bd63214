using System;

namespace BSPEngine.Tracing
{
	/// <summary>
	/// Adds handling of integrated tracing events and a warning event.
	/// </summary>
	public interface IIntegratedTraceTarget : ILowLevelTraceTarget
	{
        void ProcessIntegratedTracingEvent(IntegratedTracingEvent evt);
        event Action<LowLevelTraceWarning> TraceWarning;
    }

    /// <summary>
    /// Disposing releases tracing resources of this target.
    /// </summary>
    public interface ILowLevelTraceTarget : IDisposable
	{
        TraceTargetParameters Parameters { get; }
        LowLevelTraceTargetFlags Flags { get; }
        ITraceProgramAllocator Allocator { get; }
        
		/// <summary>
		/// Creates a tracepoint at the specified location.
		/// </summary>
		/// <param name="loc">Resolved tracepoint location</param>
		/// <param name="flags">Flags such as whether the tracepoint is created in an enabled state immediately</param>
		/// <param name="traceProgram">Compiled trace program</param>
		/// <param name="client">Object with callback methods to dispatch for trace packets and errors</param>
		/// <param name="locationHint">Optional client-assigned name</param>
        ILowLevelTracepoint CreateTracepoint(ResolvedTracepointLocation loc, LowLevelTracepointFlags flags, ICompiledTraceProgram traceProgram, ILowLevelTracepointClient client, string locationHint);

        /// <summary>
        /// Pass a live memory evaluator when Flags includes RequiresLiveMemoryEvaluator.
        /// </summary>
        void StartTracing(ILiveMemoryEvaluator liveMemory, ITraceProgressReporter progress);
        
        event EventHandler<LowLevelTraceErrorEventArgs> TraceError;

        /// <summary>
        /// Ends tracing started by StartTracing.
        /// </summary>
        void StopTracing();

		/// <summary>
		/// Returns generic usage and error statistics.
		/// </summary>
        string FormatStatisticsLine(StatisticsReportingLevel level);

		/// <summary>
		/// Returns detailed tracing statistics.
		/// </summary>
		AdvancedTracingStatistics GetDetailedStatistics();

		/// <summary>
		/// Returns a snapshot of the tracing memory layout.
		/// </summary>
		TracingMemoryLayoutSnapshot GetMemoryLayoutSnapshot();

        /// <summary>
        /// Counts bytes before postprocessing.
        /// </summary>
        long RawBytesReceived { get; }

		ITraceDataPostprocessor CreatePostprocessor(string id);
        /// <summary>
        /// Dispose the returned scope to end the update.
        /// </summary>
        IDisposable CreateUpdateScope();
    }

    /// <summary>
    /// Bit flags describing what a target needs before tracing starts.
    /// </summary>
    [Flags]
    public enum LowLevelTraceTargetFlags
    {
        None,
        AvailableWhileTargetStopped                 = (1 << 0),
        RequiresLiveMemoryEvaluator                 = (1 << 1),
        /// <summary>
        /// Tracepoints must be created before StartTracing for such targets.
        /// </summary>
        RequiresTracepointListBeforeStarting        = (1 << 2)
    }
}
