/// <summary>
/// Shared pieces of archive extraction (ExtractionContext, StreamWrappers).
/// </summary>
public static class ArchiveTools
{
	/// <summary>
	/// Rewrites the relative path (backslash-separated) under which an archive entry is extracted;
	/// setting it to null or "" skips the entry. archivePath is the entry's name in the archive.
	/// </summary>
	public delegate void ExtractionFilter(string archivePath, ref string relativePath);

	/// <summary>
	/// Asked before an existing file is overwritten; setting skip keeps it.
	/// </summary>
	public delegate void OverwriteHandler(string path, ref bool skip);
}
