using VisualGDB.Add_In;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	public class ShowTraceDataWindowEventArgs : ToolWindowRequest
	{
		public TracepointDataView? RequestedView;

		/// <summary>
		/// With a specific view the window is activated explicitly. Without one, it is shown
		/// without being brought to the front.
		/// </summary>
		public ShowTraceDataWindowEventArgs(TracepointDataView? requestedView) : base(ToolWindowKind.TraceData, requestedView != null ? ToolWindowActivationMode.Explicit : ToolWindowActivationMode.Implicit)
		{
			RequestedView = requestedView;
		}
	}

}
