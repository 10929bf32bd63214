/*
 * Event data for a change of the selected tracepoints; it carries only the reason for the change.
 */
using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public class SelectedTracepointsChangedArgs : EventArgs
	{
		public readonly SelectionReason Reason;

		public SelectedTracepointsChangedArgs(SelectionReason reason)
		{
			Reason = reason;
		}
	}
}
