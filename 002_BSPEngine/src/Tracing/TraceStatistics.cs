namespace BSPEngine.Tracing
{
    /// <summary>
    /// Summary is the zero value and thus the default detail level.
    /// </summary>
    public enum StatisticsReportingLevel
    {
        Summary,
        Debug
    }
}

namespace BSPEngine
{
	/// <summary>
	/// A snapshot of the current runtime bandwidth.
    /// </summary>
    public struct TraceStatistics
    {
        public long BytesPerSecond;
        public long BytesTotal;
    }
}

namespace BSPEngine.Tracing
{
    /// <summary>
    /// Long operations should poll AbortRequested and stop when it is true.
    /// </summary>
    public interface ITraceProgressReporter
    {
		/// <param name="text">Text that the client can forward to the user</param>
		/// <param name="progress">Completed percentage</param>
        void ReportProgress(string text, double? progress = null);

        bool AbortRequested { get; }
    }
}
