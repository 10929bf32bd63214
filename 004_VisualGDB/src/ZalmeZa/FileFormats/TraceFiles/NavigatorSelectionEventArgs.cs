using System;

namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// The navigator's selected event changed: the event and why it was selected.
	/// </summary>
	public class NavigatorSelectionEventArgs : EventArgs
	{
		public readonly ITraceEvent Event;
		public readonly EventSelectionReason Reason;

		public NavigatorSelectionEventArgs(ITraceEvent evt, EventSelectionReason reason)
		{
			Event = evt;
			Reason = reason;
		}
	}
}
