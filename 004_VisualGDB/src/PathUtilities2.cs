using System;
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

	/// <summary>
	/// The clang-format settings that apply to a file (ProjectCodeSense.GetFormattingSettings): the
	/// text of the settings file found for it (empty when the file is missing) and its path, or the
	/// error that kept the file from being read.
	/// </summary>
	public class FormattingResult
	{
		public readonly PathUtilities2 Host;
		public readonly string Settings;
		public readonly string ConfigFile;
		public readonly Exception Error;

		public FormattingResult(PathUtilities2 host, string settings, string configFile)
		{
			Host = host;
			Settings = settings;
			ConfigFile = configFile;
		}

		public FormattingResult(string configFile, Exception error)
		{
			ConfigFile = configFile;
			Error = error;
		}
	}
}
