using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// Compares paths and turns them into relative, native or slash-normalized forms. Paths may use
/// either slash; Windows paths compare without case, and Unix paths ('/'-rooted) compare with case
/// when PathSemanticsFlags.CaseSensitiveUnixPaths is set.
/// </summary>
public static class PathUtil
{
	/// <summary>
	/// The form a path takes when it is made relative to a base directory.
	/// </summary>
	public enum PathSemanticsOptions
	{
		/// <summary>
		/// Relative with "..", separators as the flags choose.
		/// </summary>
		Normalize,
		/// <summary>
		/// Relative with "..", even across unrelated trees, as long as both share a root.
		/// </summary>
		Relaxed,
		/// <summary>
		/// Relative with "..", forward slashes.
		/// </summary>
		Relative,
		/// <summary>
		/// Relative with "..", backslashes.
		/// </summary>
		Windows,
		/// <summary>
		/// Relative only below the base; a path outside it stays a full path.
		/// </summary>
		FullPath,
	}

	public static string UserProfilePath => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

	/// <summary>
	/// The extension with its dot ("" for a path without one), of paths with either slash.
	/// </summary>
	public static string GetExtension(string path) => Path.GetExtension(path ?? "") ?? "";

	/// <summary>
	/// Expands the %NAME% environment variable references of a path.
	/// </summary>
	public static string ExpandSimpleMacro(string path)
	{
		return path == null ? null : Environment.ExpandEnvironmentVariables(path);
	}

	/// <summary>
	/// The file name of a path, its last part: PathUtil2.ToFullPath's callers compare it with
	/// "makefile" or "sdkconfig.h", show it or put it under another directory.
	/// </summary>
	public static string ToFullPath(string path)
	{
		return PathUtil2.Normalize(path);
	}

	/// <summary>
	/// The extension of a path with its dot: PathUtil2.GetFullPathOrNull's callers compare it
	/// with ".mk", ".ino" or ".o".
	/// </summary>
	public static string GetFullPathOrNull(string path) => GetExtension(path);

	/// <summary>
	/// The name that a path stands for: its last part without the extension ("src/app.elf" gives
	/// "app").
	/// </summary>
	public static string Canonicalize(string path)
	{
		if (path == null)
			return null;
		var name = path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
		int dot = name.LastIndexOf('.');
		return dot > 0 ? name.Substring(0, dot) : name;
	}

	/// <summary>
	/// How parts of paths like this one compare: with case for Unix paths, without for the others.
	/// </summary>
	public static StringComparison GetPathComparer(string path)
	{
		return path != null && path.StartsWith("/") ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
	}

	/// <summary>Compares Windows paths and file names, which ignore case</summary>
	public static readonly StringComparer CaseInsensitiveComparer = StringComparer.OrdinalIgnoreCase;

	public static bool PathsEqual(string path1, string path2)
	{
		return PathsEqual(path1, path2, PathSemanticsFlags.Default);
	}

	public static bool PathsEqual(string path1, string path2, PathSemanticsFlags flags)
	{
		if (path1 == null || path2 == null)
			return path1 == path2;
		var c1 = SplitComponents(path1);
		var c2 = SplitComponents(path2);
		if (c1.Count != c2.Count)
			return false;
		var comparison = GetComparison(path1, flags);
		for (int i = 0; i < c1.Count; i++)
			if (!string.Equals(c1[i], c2[i], comparison))
				return false;
		return true;
	}

	/// <summary>
	/// Whether path is the directory itself or lies under it.
	/// </summary>
	public static bool IsSameOrContainedIn(string path, string directory, PathSemanticsFlags flags)
	{
		if (path == null || directory == null)
			return false;
		var parts = SplitComponents(path);
		var dirParts = SplitComponents(directory);
		if (parts.Count < dirParts.Count)
			return false;
		var comparison = GetComparison(directory, flags);
		for (int i = 0; i < dirParts.Count; i++)
			if (!string.Equals(parts[i], dirParts[i], comparison))
				return false;
		return true;
	}

	/// <summary>
	/// Turns every slash into the separator of the running system.
	/// </summary>
	public static string ToNativePath(string path)
	{
		if (path == null)
			return null;
		char other = Path.DirectorySeparatorChar == '\\' ? '/' : '\\';
		return path.Replace(other, Path.DirectorySeparatorChar);
	}

	public static string GetRelativePath(string baseDirectory, string path, PathSemanticsOptions options, PathSemanticsFlags flags)
	{
		return Transform(baseDirectory, path, options, flags);
	}

	public static string GetRelativePathWithBackslashes(string baseDirectory, string path, PathSemanticsOptions options, PathSemanticsFlags flags)
	{
		return Transform(baseDirectory, path, options, flags | PathSemanticsFlags.PreferBackwardSlashes)?.Replace('/', '\\');
	}

	/// <summary>
	/// Makes path relative to baseDirectory in the form that options names. A path on another root
	/// (another drive) cannot be made relative and is returned unchanged; so is a path outside the
	/// base under PathSemanticsOptions.FullPath. The same directory gives ".".
	/// </summary>
	public static string Transform(string baseDirectory, string path, PathSemanticsOptions options, PathSemanticsFlags flags)
	{
		if (path == null)
			return null;
		if (string.IsNullOrEmpty(baseDirectory))
			return path;

		var baseParts = SplitComponents(baseDirectory);
		var parts = SplitComponents(path);
		var comparison = GetComparison(baseDirectory, flags);

		int common = 0;
		while (common < baseParts.Count && common < parts.Count && string.Equals(baseParts[common], parts[common], comparison))
			common++;

		bool rooted = IsRooted(baseDirectory) || IsRooted(path);
		if (rooted && common == 0)
			return path;
		if (common < baseParts.Count && options == PathSemanticsOptions.FullPath)
			return path;

		var result = new List<string>();
		for (int i = common; i < baseParts.Count; i++)
			result.Add("..");
		for (int i = common; i < parts.Count; i++)
			result.Add(parts[i]);
		if (result.Count == 0)
			return ".";

		char separator = ChooseSeparator(options, flags, baseDirectory, path);
		return string.Join(separator.ToString(), result);
	}

	/// <summary>
	/// Resolves path against baseDirectory into a full path, with "." and ".." folded and the
	/// separators that the flags choose; a rooted path (or a missing base) leaves path unchanged.
	/// </summary>
	public static string MakeAbsolute(string baseDirectory, string path, PathSemanticsFlags flags)
	{
		if (path == null || string.IsNullOrEmpty(baseDirectory) || IsRooted(path))
			return path;

		var parts = SplitComponents(baseDirectory + "/" + path);
		char separator = ChooseSeparator(PathSemanticsOptions.FullPath, flags, baseDirectory, path);
		string root = "";
		if (parts.Count > 0 && (parts[0] == "/" || parts[0] == "//"))
		{
			root = new string(separator, parts[0].Length);
			parts.RemoveAt(0);
		}
		return root + string.Join(separator.ToString(), parts);
	}

	static char ChooseSeparator(PathSemanticsOptions options, PathSemanticsFlags flags, string path1, string path2)
	{
		if (options == PathSemanticsOptions.Windows)
			return '\\';
		if (options == PathSemanticsOptions.Relative)
			return '/';
		if ((flags & PathSemanticsFlags.DetectSlashTypeFromInputs) != 0)
		{
			bool back = path1.IndexOf('\\') != -1 || path2.IndexOf('\\') != -1;
			bool forward = path1.IndexOf('/') != -1 || path2.IndexOf('/') != -1;
			if (back != forward)
				return back ? '\\' : '/';
		}
		if ((flags & PathSemanticsFlags.PreferBackwardSlashes) != 0)
			return '\\';
		if ((flags & PathSemanticsFlags.PreferPlatformSlash) != 0)
			return Path.DirectorySeparatorChar;
		return '/';
	}

	static bool IsRooted(string path)
	{
		return path.StartsWith("/") || path.StartsWith("\\") || (path.Length >= 2 && path[1] == ':');
	}

	static StringComparison GetComparison(string path, PathSemanticsFlags flags)
	{
		if ((flags & PathSemanticsFlags.IgnoreCase) != 0)
			return StringComparison.OrdinalIgnoreCase;
		if ((flags & PathSemanticsFlags.CaseSensitiveUnixPaths) != 0 && path.StartsWith("/"))
			return StringComparison.Ordinal;
		return StringComparison.OrdinalIgnoreCase;
	}

	/// <summary>
	/// Splits a path at either slash, dropping empty and "." parts and folding ".." into the part
	/// before it. A leading root ("/", "\\" or "C:") stays as the first part.
	/// </summary>
	static List<string> SplitComponents(string path)
	{
		var result = new List<string>();
		if (path.StartsWith("\\\\") || path.StartsWith("//"))
			result.Add("//");
		else if (path.StartsWith("/") || path.StartsWith("\\"))
			result.Add("/");

		foreach (var part in path.Split('/', '\\'))
		{
			if (part == "" || part == ".")
				continue;
			if (part == ".." && result.Count > 0 && result[result.Count - 1] != ".." && result[result.Count - 1] != "/" && result[result.Count - 1] != "//")
				result.RemoveAt(result.Count - 1);
			else
				result.Add(part);
		}
		return result;
	}
}
