using System;
using ZalmeZa.Debugging.Tracing;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// The IDE's tracing view as the tracing tool windows follow it: the trace session it shows
	/// (null while none), the events list with its scope and selection, and whether tracepoints are
	/// being designed, recorded or viewed. The IDE hands it in.
	/// </summary>
	public interface ISimplifiedObservableTraceEventView
	{
		ISimplifiedTraceViewingSession Session { get; }

		SimplifiedTraceEventsController TraceEvents { get; }

		TraceGUIState State { get; }

		event EventHandler SessionChanged;

		event Action<ISimplifiedObservableTraceEventView, TraceGUIState> GUIStateChanged;

		/// <summary>
		/// Inserts a tracepoint tag at the line where the editor's caret stands.
		/// </summary>
		void AddNewTracepointAtCurrentLocation();
	}
}
