using System;
using ZalmeZa.FileFormats.TraceFiles;

namespace GardaTec.Debugging.Tracing
{
	/// <summary>
	/// A line after the last recorded event (such as where the program stands now). It was not
	/// recorded, so it has no serial number, tracepoint or data.
	/// </summary>
	public class TrailingPseudoEvent : ITraceEvent
	{
		public TrailingPseudoEvent(string userFriendlyName)
		{
			UserFriendlyName = userFriendlyName;
		}

		public int SerialNumber => -1;
		public int LocalSerialNumber => -1;
		public IStoredPhysicalTracepoint Tracepoint => null;
		public TimeSpan ProcessingTimestamp => TimeSpan.Zero;
		public int DataSize => 0;
		public byte[] Data => new byte[0];
		public bool IsFavorite { get; set; }
		public bool IsInjected => true;
		public string UserFriendlyName { get; set; }
		public EventPresenterState PresenterState { get; } = new EventPresenterState();
	}
}
