/// <summary>
/// A file as the code-sense engine knows it: its path, the id the engine gave it (0 for none) and
/// the path with the case the engine found on disk, where it differs.
/// </summary>
public struct FileHandle
{
	/// <summary>
	/// The engine's id of the file.
	/// </summary>
	public readonly uint Id;

	/// <summary>
	/// The path the file was registered under.
	/// </summary>
	public readonly string Path;

	/// <summary>
	/// The path with its case as on disk, or null.
	/// </summary>
	public readonly string g;

	public FileHandle(string path, uint id, string fixedCase)
	{
		Path = path;
		Id = id;
		g = fixedCase;
	}

	/// <summary>
	/// A default handle, or one the engine returned 0 for, names no file.
	/// </summary>
	public bool IsValid => Id != 0;

	/// <summary>
	/// The path with its case as on disk (g), or null.
	/// </summary>
	public string Overlay => g;

	public override string ToString()
	{
		return string.Format("{0} (ID={1})", Path, Id);
	}
}
