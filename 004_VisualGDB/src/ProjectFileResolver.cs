using System.IO;

/// <summary>
/// Turns the settings-file paths that Visual C++ projects give (with $(Configuration),
/// $(Platform) and $(ProjectDir) in them, relative to the project) into full paths.
/// </summary>
internal static class ProjectFileResolver
{
	/// <summary>
	/// Null stays null (a project that names no settings file).
	/// </summary>
	public static string ResolveSettingsFile(string settingsFile, string projectDirectory, string configuration, string platform)
	{
		if (string.IsNullOrEmpty(settingsFile))
			return null;
		return ResolvePathProperties(settingsFile, projectDirectory, configuration, platform);
	}

	/// <summary>
	/// Expands the project macros and resolves a relative result against the project's directory;
	/// $(ProjectDir) ends with a separator, as in the IDE. Backslashes become the separator of the
	/// machine that builds.
	/// </summary>
	public static string ResolvePathProperties(string path, string projectDirectory, string configuration, string platform)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		string dir = projectDirectory ?? "";
		if (dir != "" && !dir.EndsWith("\\") && !dir.EndsWith("/"))
			dir += Path.DirectorySeparatorChar;
		path = path.Replace("$(Configuration)", configuration).Replace("$(ConfigurationName)", configuration);
		path = path.Replace("$(Platform)", platform).Replace("$(PlatformName)", platform);
		path = path.Replace("$(ProjectDir)", dir);
		if (Path.DirectorySeparatorChar != '\\')
			path = path.Replace('\\', Path.DirectorySeparatorChar);
		if (!Path.IsPathRooted(path) && projectDirectory != null)
			path = Path.Combine(projectDirectory, path);
		return Path.GetFullPath(path);
	}
}
