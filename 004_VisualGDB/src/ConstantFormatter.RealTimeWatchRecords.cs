using System.Collections.Generic;

/// <summary>
/// The real-time watch stream's records of the profiler framework (RealTimeWatchBackend reads
/// them) and the parser's input side. Stand-in at the boundary of the framework: the encoding of
/// these records on the wire is the framework's and stands in no part, so the parser decodes no
/// record from the bytes it is given.
/// </summary>
public partial class ConstantFormatter
{
	public abstract partial class ConstantKind
	{
		/// <summary>
		/// An instrumented function ran: for Length ticks from Start (its watch is keyed by its
		/// address).
		/// </summary>
		public class TimingRecord : ConstantKind
		{
			public ulong Length;
			public ulong FunctionAddress;
			public ulong Start;
		}

		/// <summary>
		/// The target's trace buffer overflowed at the time.
		/// </summary>
		public class OccupancyRecord : ConstantKind
		{
			public ulong Time;
		}

		/// <summary>
		/// What checking and reporting cost, against the time without either.
		/// </summary>
		public class OverheadRecord : ConstantKind
		{
			public ulong CheckTime;
			public ulong ReportTime;
			public ulong BaseTime;
		}

		/// <summary>
		/// The target's RTOS thread list (id and name of each thread) at the time.
		/// </summary>
		public class WatchListResetRecord : ConstantKind
		{
			public ulong Time;
			public KeyValuePair<uint, string>[] Threads;
		}

		/// <summary>
		/// The thread that runs from the time on.
		/// </summary>
		public class WatchUpdateRecord : ConstantKind
		{
			public ulong Time;
			public uint Thread;
		}

		/// <summary>
		/// The target's ticks per second.
		/// </summary>
		public class TicksRecord : ConstantKind
		{
			public long TicksPerSecond;
		}
	}

	/// <summary>
	/// Adds bytes of the stream. As no record can be decoded from them (see the class), they are
	/// not kept.
	/// </summary>
	public void Append(byte[] data, int start, int length)
	{
	}

	/// <summary>
	/// The next complete record of the stream, or null when none is (see the class: no record is
	/// decoded, the encoding being in no part).
	/// </summary>
	public ConstantKind TryGetNextRecord() => null;

	/// <summary>
	/// The target restarted its stream: nothing of it is kept, so nothing is dropped.
	/// </summary>
	public void Reset()
	{
	}
}
