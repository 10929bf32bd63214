using System.IO;

/// <summary>
/// Converts between the paths the user gives and the full paths that file operations take. A
/// value of it is a local file or directory that a synchronization handles: its full path and the
/// directory it is in (the directory itself for a directory).
/// </summary>
public struct PathUtilities
{
	public string FullPath;
	public string Directory;

	/// <summary>
	/// The directory (as a full path).
	/// </summary>
	public static PathUtilities FromDirectory(string directory)
	{
		string fullPath = Path.GetFullPath(directory);
		return new PathUtilities { FullPath = fullPath, Directory = fullPath };
	}

	/// <summary>
	/// The full path that a file operation takes for a path the user gave.
	/// </summary>
	public static string ToPath(string path)
	{
		return Path.GetFullPath(path);
	}

	/// <summary>
	/// The full path of an item that a file operation reported, as a source for the next operation.
	/// </summary>
	public static string ToSourcePath(string path)
	{
		return Path.GetFullPath(path);
	}
}
