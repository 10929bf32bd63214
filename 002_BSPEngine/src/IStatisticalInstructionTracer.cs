using System;

namespace BSPEngine
{
    /// <summary>
    /// Bit flags; All combines the three count kinds.
    /// </summary>
    [Flags]
    public enum InstructionStatisticsType
    {
        None,
        FetchCounts = (1 << 0),
        ExecCounts  = (1 << 1),
        SkipCounts  = (1 << 2),
        All         = FetchCounts | ExecCounts | SkipCounts
    }

    public struct StructuredTraceStatistics
    {
        public ulong TotalInstructionsExecuted;
    }

	/// <summary>
	/// Generic interface for instruction hit/skip/fetch statistics.
	/// </summary>
    public interface IStatisticalInstructionTracer : IDisposable
    {
		/// <summary>
		/// Returns histogram data for various events such as fetch, exec and skip.
		/// </summary>
		/// <param name="types">Flags specifying which statistical data to gather.</param>
		/// <param name="startAddress">Address space area of interest (e.g. a single instruction or a function)</param>
		/// <param name="rangeSizeInBytes">Address space range of interest</param>
		/// <returns>Counts for each known instruction in the input range</returns>
		InstructionRangeStatistics QueryInstructionRangeStatistics(
			InstructionStatisticsType types, ulong startAddress, int rangeSizeInBytes);

		/// <summary>
		/// Stops collecting histogram data.
		/// </summary>
        void Stop();
        /// <summary>
        /// Totals gathered so far across all ranges.
        /// </summary>
        StructuredTraceStatistics Statistics { get; }
    }
}
