namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// Walks the events of a trace one at a time. Step returns null past either end and keeps the
	/// position, so a later Step forward finds events recorded since then.
	/// </summary>
	public interface TraceEventIterator
	{
		int TotalCount { get; }

		ITraceEvent Step(NavigationDirection direction);
	}
}
