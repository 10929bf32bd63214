/// <summary>
/// Per-host details of a synchronization (the host-wide settings of an SSH host).
/// </summary>
public struct SyncContext
{
	/// <summary>
	/// Seconds to add to this computer's time to get the target's (the target's clock offset):
	/// a remote file time minus this is compared with a local one.
	/// </summary>
	public int TimestampOffset;
	/// <summary>
	/// The copied files keep the time of the copy instead of the source's modification time.
	/// </summary>
	public bool DisableTimestamps;
}
