using VisualGDB.Add_In;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	public class ShowTraceDataWindowEventArgs : ToolWindowRequest
	{
		public TracepointDataView? RequestedView;

		/// <summary>
		/// With a specific view the window is activated explicitly. Without one, the current
		/// selection is kept.
		/// </summary>
		public ShowTraceDataWindowEventArgs(TracepointDataView? requestedView) : base(ToolWindowKind.TraceData, requestedView != null ? ToolWindowActivationMode.Explicit : ToolWindowActivationMode.MaintainSelection)
		{
			RequestedView = requestedView;
		}
	}

}
