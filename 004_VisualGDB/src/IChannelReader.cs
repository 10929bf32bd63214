using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A channel that the session's poll thread reads while it is registered (FileSystemProvider.AddReader).
/// </summary>
public interface IChannelReader
{
	/// <summary>
	/// Reads what the channel has received into buffer and passes it to its listeners, adding the
	/// amount of work done to processed. Sets disconnected when the connection is lost. Notifications
	/// that must not run inside the poll go to deferred when it is given.
	/// </summary>
	void ReadAvailable(ref byte[] buffer, ref bool disconnected, ref int processed, List<ThreadStart> deferred);
}
