/*
 * Requests the trace data tool window, activating it only when a specific view is asked for, and
 * carries that view.
 */
namespace GardaTec.Debugging.Tracing
{
	public class ShowTraceDataWindowEventArgs : ToolWindowEventArgs
	{
		public TracepointDataView? RequestedView;
		public ShowTraceDataWindowEventArgs(TracepointDataView? requestedView) : base(ToolWindowIds.ShowTraceDataWindow, requestedView.HasValue ? WindowRequestFlags.Activate : WindowRequestFlags.None)
		{
			RequestedView = requestedView;
		}
	}
}
