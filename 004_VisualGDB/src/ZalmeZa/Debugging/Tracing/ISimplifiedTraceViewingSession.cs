using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using ZalmeZa.FileFormats.TraceFiles;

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

		/// <summary>
		/// The IDE that shows the session's windows, or null where there is none.
		/// </summary>
		ITracingGUIHost GUIHost { get; }

		/// <summary>
		/// A new iterator over all events of the session, in the order they were recorded.
		/// </summary>
		TraceEventIterator IterateAllEvents();
	}
}
