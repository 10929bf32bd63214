using System;

namespace ZalmeZa.FileFormats.TraceFiles
{
	/// <summary>
	/// How a recorded event is shown.
	/// </summary>
	[Flags]
	public enum TraceEventAttributes
	{
		None = 0,
		/// <summary>
		/// The event's description is shown alone, without the name of the tracepoint's
		/// expression before it.
		/// </summary>
		NoTracepointSubstitution = 1,
	}
}
