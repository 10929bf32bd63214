namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// One entry of a trace file's event index: which tracepoint produced the event, where its data
	/// lies in the file, when it was processed, and the indices that chain the events of one
	/// tracepoint together, so that stepping through one tracepoint's events skips the others.
	/// </summary>
	public struct RawTraceEvent
	{
		/// <summary>
		/// Set on every entry read from the index; false for the default value, which a reader
		/// returns for an index past either end.
		/// </summary>
		public bool IsValid;

		public int TracepointID;

		/// <summary>
		/// The number of the event among the events of its own tracepoint.
		/// </summary>
		public int SerialNumber;

		/// <summary>
		/// Where the event's data starts in the file.
		/// </summary>
		public long FileOffset;

		/// <summary>
		/// When the event was processed, in milliseconds since the trace started.
		/// </summary>
		public double ProcessingTimestampMs;

		/// <summary>
		/// The index of the previous event of the same tracepoint; -1 when this is its first one.
		/// </summary>
		public int OwnIndex;

		/// <summary>
		/// The index of the next event of the same tracepoint; -1 when this is its last one.
		/// </summary>
		public int NextAbsoluteIndex;
	}
}
