namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// What the trace writer stores beside an event's data, and what the event lists show of it;
	/// the default value stands for an ordinary tracepoint hit.
	/// </summary>
	public struct TraceWriteOptions
	{
		/// <summary>
		/// The event's own text (a stop reason, a message); null for none.
		/// </summary>
		public string Description;

		public TraceEventAttributes Attributes;

		public TraceEventIcon Icon;

		/// <summary>
		/// The target's clock when the event happened.
		/// </summary>
		public ulong TargetTimestamp;

		/// <summary>
		/// How many times the target was restarted before the event.
		/// </summary>
		public int RestartGeneration;
	}
}
