using System.IO;

/// <summary>
/// The C/C++ code-sense host: the path rules its projects and editors share.
/// </summary>
public class PathUtilities2
{
	/// <summary>
	/// The code-sense settings the host was made with (formatting, naming).
	/// </summary>
	public readonly CppProjectEngine.Settings.CppLanguageServiceSettings Settings;

	/// <summary>
	/// Files of a remote (Linux) machine go by their Unix paths ("/home/user/a.c"); local files
	/// have a drive letter or are relative.
	/// </summary>
	public static bool IsUnixPath(string path) => path != null && path.StartsWith("/");

	/// <summary>
	/// Unix paths get their "." and ".." parts resolved with '/' as the only separator; local
	/// paths become full paths.
	/// </summary>
	public static string NormalizePath(string path)
	{
		if (IsUnixPath(path))
			return PathUtil2.NormalizePath(path);
		return Path.GetFullPath(path);
	}

	/// <summary>
	/// A line of the code-sense host's diagnostic log (the program's internal log).
	/// </summary>
	public void LogMessage(string text) => Diagnostics2.Log.Info(text);
}
