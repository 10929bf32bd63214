namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// A trace navigator that remembers the event it stands on.
	/// </summary>
	public interface ICurrentEventSource
	{
		/// <summary>
		/// The event of the last step; null before the first step and past either end.
		/// </summary>
		ITraceEvent CurrentEvent { get; }
	}
}
