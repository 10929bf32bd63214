using ZalmeZa.FileFormats.TraceFiles;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// A session that knows whether the last execution of an event's tracepoint happened outside
	/// the code the user is looking at.
	/// </summary>
	public interface IEventSelectionFilter
	{
		bool WasLastTracepointExecutionOffscreen(ITraceEvent evt);
	}
}
