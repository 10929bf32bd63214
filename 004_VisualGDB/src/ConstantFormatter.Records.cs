/// <summary>
/// The real-time watch protocol's records, as the target reports them for the watched objects.
/// </summary>
public partial class ConstantFormatter
{
	/// <summary>
	/// A record read from the real-time watch data stream.
	/// </summary>
	public abstract partial class ConstantKind
	{
		/// <summary>
		/// A record about one watched object, named by its address on the target.
		/// </summary>
		public abstract class ObjectIdRecord : ConstantKind
		{
			public uint nonce;
		}

		/// <summary>
		/// An RTOS object was taken or released (a mutex by a thread) or changed its level (a
		/// queue's fill level).
		/// </summary>
		public class ObjectEventRecord : ObjectIdRecord
		{
			public bool IsTakenRecord;
			public ulong StartTime;
			/// <summary>
			/// The thread that took or released the object.
			/// </summary>
			public uint OwnerThread;
			public int Value;
		}

		/// <summary>
		/// A value that a ScalarRealTimeWatch reported.
		/// </summary>
		public class ScalarRecord : ObjectIdRecord
		{
			public ulong Timestamp;
			public double value;
			public string _Label;
		}

		/// <summary>
		/// An event that an EventStreamWatch reported.
		/// </summary>
		public class EventRecord : ObjectIdRecord
		{
			public ulong Timestamp;
			public string _Label;
		}
	}
}
