/// <summary>
/// The direction of a directory synchronization (QuickSyncRequest.Source): which side is the
/// source. default(ProfileSource) copies from the remote directory to the local one.
/// </summary>
public enum ProfileSource
{
	/// <summary>
	/// From the remote directory (QuickSyncRequest.Path) to the local one (Name).
	/// </summary>
	a = 0,
	/// <summary>
	/// From the local directory (QuickSyncRequest.Name) to the remote one (Path).
	/// </summary>
	c = 2,
}
