/// <summary>
/// One entry of a remote directory listing (SourceBundle.Entries): a file or a subdirectory name,
/// with the file's size in bytes and its last write time as a Windows file time.
/// </summary>
public struct IncludeEntry
{
	public string Name;
	public bool IsDirectory;
	public ulong Size;
	public ulong LastWriteTime;
}
