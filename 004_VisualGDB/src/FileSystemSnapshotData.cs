/// <summary>
/// One entry of a remote folder listing as StatCommands.ParseStatLine reads it from a stat line; a
/// line that cannot be parsed gives an entry with no Path.
/// </summary>
public struct FileSystemSnapshotData
{
	/// <summary>
	/// The name within the listed folder (or the path given to stat).
	/// </summary>
	public string Path;

	/// <summary>
	/// Where a symbolic link points; null for other entries.
	/// </summary>
	public string SymbolicLinkTarget;

	/// <summary>
	/// The modification time in seconds since 1970 (UTC).
	/// </summary>
	public long WriteTime;

	public int DeviceNumber;
	public long FileSize;
	public StatCommands.FileType Type;

	/// <summary>
	/// The permission bits (0755 for rwxr-xr-x); 0 when the listing does not give them.
	/// </summary>
	public int UnixPermissions;
}
