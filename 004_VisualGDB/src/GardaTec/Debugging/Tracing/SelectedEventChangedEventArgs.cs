/*
 * Carries the newly selected trace event and the reason it was selected to selection-change
 * handlers.
 */
using ZalmeZa.FileFormats.TraceFiles;
using System;

namespace GardaTec.Debugging.Tracing
{

	public class SelectedEventChangedEventArgs : EventArgs
	{
		public readonly ITraceEvent Event;
		public readonly EventSelectionReason Reason;
		public SelectedEventChangedEventArgs(ITraceEvent evt, EventSelectionReason reason)
		{
			Event = evt;
			Reason = reason;
		}
	}
}
