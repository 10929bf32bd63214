/*
 * Carries a request to show the tracepoints tool window, with optional details of which list view,
 * event, tracepoint and selection reason the window should apply. The view-only constructor
 * activates the window only when a view is given, while the event constructor always activates it
 * and switches to the selected-events view.
 */
using ZalmeZa.Debugging.Tracing;

namespace GardaTec.Debugging.Tracing
{
	public class ShowTracepointsWindowEventArgs : ToolWindowEventArgs
	{
		public TracepointGroup SelectedTracepoint;
		public EventSelectionReason EventSelectionReason;
		public TracepointListView? RequestedView;
		public RequestedEventIndex RequestedEvent;
		public ITracingSessionFix GlobalFix;
		public ZalmeZa.FileFormats.TraceFiles.LowLevelTraceWarning Warning;

		public ShowTracepointsWindowEventArgs(TracepointListView? requestedView) : base(ToolWindowIds.ShowTracepointsWindow, requestedView.HasValue ? WindowRequestFlags.Activate : WindowRequestFlags.None)
		{
			RequestedView = requestedView;
		}

		public ShowTracepointsWindowEventArgs(RequestedEventIndex requestedEvent, EventSelectionReason reason, TracepointGroup specificTracepoint = null) : base(ToolWindowIds.ShowTracepointsWindow, WindowRequestFlags.Activate)
		{
			RequestedView = TracepointListView.SelectedEvents;
			RequestedEvent = requestedEvent;
			SelectedTracepoint = specificTracepoint;
			EventSelectionReason = reason;
		}
	}
}
