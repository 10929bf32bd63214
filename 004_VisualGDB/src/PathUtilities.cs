using System.IO;

/// <summary>
/// Converts between the paths the user gives and the full paths that file operations take.
/// </summary>
public static class PathUtilities
{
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
