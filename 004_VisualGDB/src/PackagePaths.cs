using System.IO;

/// <summary>
/// Resolves the package locations that project settings store (such as the mbed OS checkout that
/// several projects share): $(ProjectDir) or a path relative to the project directory.
/// </summary>
internal static class PackagePaths
{
	/// <summary>
	/// Null or empty gives null (the setting is not used).
	/// </summary>
	public static string Expand(string path, string projectDirectory)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		path = path.Replace("$(ProjectDir)", projectDirectory ?? "");
		if (!Path.IsPathRooted(path) && projectDirectory != null)
			path = Path.Combine(projectDirectory, path);
		return Path.GetFullPath(path);
	}
}
