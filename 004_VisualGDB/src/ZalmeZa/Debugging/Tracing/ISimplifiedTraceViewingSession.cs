using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace ZalmeZa.Debugging.Tracing
{
	/// <summary>
	/// The part of a trace session that the event lists need: the trace file it shows and the
	/// navigator that holds the selected tracepoints and events.
	/// </summary>
	public interface ISimplifiedTraceViewingSession
	{
		string TraceFilePath { get; }

		ITraceEventNavigator Navigator { get; }
	}
}
