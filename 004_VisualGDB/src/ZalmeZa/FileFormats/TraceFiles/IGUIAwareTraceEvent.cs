namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// A trace event that the event lists may show with the state they keep for it.
	/// </summary>
	public interface IGUIAwareTraceEvent
	{
	}
}
