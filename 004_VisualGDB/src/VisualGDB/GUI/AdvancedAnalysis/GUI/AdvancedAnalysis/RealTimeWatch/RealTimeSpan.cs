namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
    /// <summary>
    /// A range of logical time values given by its start and size
    /// </summary>
    public struct RealTimeSpan
    {
        public readonly ulong Start;
        public readonly ulong Size;

        /// <summary>
        /// Unchecked ulong addition, so it wraps if Start + Size exceeds ulong.MaxValue.
        /// </summary>
        public ulong Limit { get { return Start + Size; } }

        public RealTimeSpan(ulong start, ulong size)
        {
            Start = start;
            Size = size;
        }

        /// <summary>
        /// default(RealTimeSpan), used when no span is visible, is empty.
        /// </summary>
        public bool IsEmpty { get { return Size == 0; } }
    }
}
