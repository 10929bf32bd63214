/*
 * Request to show the Tracepoints tool window, optionally with a list view, an event to select and
 * a tracepoint to focus, plus a fix, a warning and a selection reason.
 */
using BSPEngine.Tracing;
using VisualGDB.Add_In;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	public class ShowTracepointsWindowEventArgs : ToolWindowRequest
	{
		public TracepointListView? RequestedView;
		public RequestedEventIndex RequestedEvent;
		public ITracingSessionFix GlobalFix;
		public LowLevelTraceWarning Warning;
		public TracepointGroup SelectedTracepoint;
		public EventSelectionReason EventSelectionReason;

		/// <summary>
		/// Activation is explicit only when a view is given; otherwise the window is shown
		/// implicitly.
		/// </summary>
		public ShowTracepointsWindowEventArgs(TracepointListView? requestedView) : base(ToolWindowKind.Tracepoints, requestedView != null ? ToolWindowActivationMode.Explicit : ToolWindowActivationMode.Implicit)
		{
			RequestedView = requestedView;
		}

		/// <summary>
		/// Always activates explicitly and switches to the SelectedEvents view; specificTracepoint
		/// may be null.
		/// </summary>
		public ShowTracepointsWindowEventArgs(RequestedEventIndex requestedEvent, EventSelectionReason reason, TracepointGroup specificTracepoint = null) : base(ToolWindowKind.Tracepoints, ToolWindowActivationMode.Explicit)
		{
			RequestedView = TracepointListView.SelectedEvents;
			RequestedEvent = requestedEvent;
			SelectedTracepoint = specificTracepoint;
			EventSelectionReason = reason;
		}
	}

}
