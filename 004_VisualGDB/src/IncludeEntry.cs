/// <summary>
/// One entry of a remote directory listing (SourceBundle.Entries): a file or a subdirectory name.
/// </summary>
public struct IncludeEntry
{
	public string Name;
	public bool IsDirectory;
}
