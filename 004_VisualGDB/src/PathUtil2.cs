/*
 * Manipulates paths as plain strings without touching the file system, treating both slash kinds
 * as separators in most helpers but only '/' in NormalizePath; several members forward to
 * PathUtil. MakeRelative converts backslashes, resolves "." and ".." with NormalizePath, counts
 * shared leading components using the comparer PathUtil picks for the target, and joins ".." steps
 * and the remaining target components with Combine. Combine and MakeRelative both rely on
 * IsRelative to decide when a path is kept as given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public static class PathUtil2
{
	public static string ParentDirectory(string str)
	{
		if (str == null)
			return null;
		var idx = str.LastIndexOfAny(new char[] { '/', '\\' });
		// A separator at index 0 means the parent is the root "/", unless the string is only that
		// separator; no separator at all gives "". Example: "/a" gives "/", "a/b" gives "a".
		if(idx <= 0)
		{
			if (str.Length == 1 || idx < 0)
				return "";
			return "/";
		}
		return str.Substring(0, idx);
	}

	public static string ChangeExtension(string path, string newExtension)
	{
		// newExtension must include its dot. A dot before the last separator, as in "dir.v1/file",
		// belongs to a directory, so the extension is appended; "a/b.txt" with ".o" gives "a/b.o".
		int lastDot = path.LastIndexOf('.');
		if (lastDot == -1)
			return path + newExtension;
		if (path.Substring(lastDot).IndexOfAny(new[] { '\\', '/' }) != -1)
			return path + newExtension;
		return path.Substring(0, lastDot) + newExtension;
	}

	public static string ToFullPath(string path)
	{
		return PathUtil.ToFullPath(path);
	}

	public static string GetFullPathOrNull(string path) => PathUtil.GetFullPathOrNull(path);

	/// <summary>
	/// The last part of a path or URL, after its last slash or backslash ("https://host/a/b.zip"
	/// gives "b.zip").
	/// </summary>
	public static string Normalize(string path)
	{
		if (path == null)
			return null;
		return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
	}

	public static string NormalizePath(string path)
	{
		// A path with no dot holds no "." or ".." components and is returned as is, keeping any
		// repeated or trailing slashes.
		if (string.IsNullOrEmpty(path) || path.IndexOf('.') == -1)
			return path;

		// Leading slashes are counted so they can be restored after the split drops empty
		// components.
		int rootedSlashCount = 0;
		for (; rootedSlashCount < path.Length; rootedSlashCount++)
			if (path[rootedSlashCount] != '/')
				break;

		var components = new List<string>();
		foreach (var c in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			if (c == ".")
				continue;
			else if (c == "..")
			{
				// ".." removes the previous component unless there is none or it is itself "..",
				// so "a/./b/../c" gives "a/c" and "/a/../../b" gives "/../b".
				if (components.Count > 0 && components[components.Count - 1] != "..")
					components.RemoveAt(components.Count - 1);
				else
					components.Add("..");
			} else
				components.Add(c);

		var res = string.Join("/", components.ToArray());
		for (; rootedSlashCount > 0; rootedSlashCount--)
			res = "/" + res;

		return res;
	}

	public static string Canonicalize(string p)
	{
		return PathUtil.Canonicalize(p);
	}

	public static string ReplaceFileName(string path, string newFileName)
	{
		if (path == null)
			return null;
		if (string.IsNullOrEmpty(newFileName))
			return path;
		int lastSlash = path.LastIndexOfAny(new[] { '\\', '/' });
		if (lastSlash == -1)
			return newFileName;
		return path.Substring(0, lastSlash + 1) + newFileName;
	}

	public static bool PathsEqual(string p1, string p2, bool caseSensitive)
	{
		return PathUtil.PathsEqual(p1, p2, caseSensitive ? MeldeTia.Tools.PathSemanticsFlags.Default : MeldeTia.Tools.PathSemanticsFlags.IgnoreCase);
	}

	public static bool IsRelative(string path)
	{
		if (string.IsNullOrEmpty(path))
			return false;
		// Any leading dot counts as relative, including names like ".config"; URLs containing
		// "://" and paths starting with a slash, backslash or drive letter do not.
		if (path[0] == '.')
			return true;
		if (path.Contains("://"))
			return false;

		if (path[0] == '/' || path[0] == '\\' || (path.Length >= 2 && path[1] == ':'))
			return false;

		return true;
	}
	/// <summary>
	/// Built without a DateTimeKind, so its Kind is Unspecified.
	/// </summary>
	public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

	// Returns path relative to the source path.
	public static string MakeRelative(string sourcePath, string targetPath, bool advancedMode = true)
	{
		// Only exact string equality gives "."; paths that match only after splitting, such as
		// "/a/b" and "/a/b/", give "".
		if (sourcePath == targetPath)
			return ".";

		sourcePath = sourcePath.Replace('\\', '/');
		targetPath = targetPath.Replace('\\', '/');

		if (IsRelative(targetPath))
			return targetPath;

		char[] slashChars = { '/', '\\' };
		sourcePath = NormalizePath(sourcePath);
		targetPath = NormalizePath(targetPath);
		var dirs1 = sourcePath.Split(slashChars, StringSplitOptions.RemoveEmptyEntries);
		var dirs2 = targetPath.Split(slashChars, StringSplitOptions.RemoveEmptyEntries);
		// Whether components are compared with or without case comes from PathUtil, based on the
		// target path.
		var cmpMode = PathUtil.GetPathComparer(targetPath);
		int CommonChunks;
		for(CommonChunks = 0; CommonChunks < Math.Min(dirs1.Length, dirs2.Length); CommonChunks++)
			if (string.Compare(dirs1[CommonChunks], dirs2[CommonChunks], cmpMode) != 0)
				break;

		// With advancedMode, paths sharing no leading component return the normalized absolute
		// target. Example: "/home/u/proj" to "/home/u/lib/x.h" shares two components, so one "..",
		// then "lib" and "x.h", giving "../lib/x.h".
		if(CommonChunks == 0 && advancedMode)
			return targetPath;

		string retVal = "";
		for (int i = CommonChunks; i < dirs1.Length; i++)
			retVal = Combine(retVal, "..");

		for (int i = CommonChunks; i < dirs2.Length; i++)
			retVal = Combine(retVal, dirs2[i]);
		return retVal;
	}

	/// <summary>
	/// An empty subpath keeps path; an empty base or a subpath IsRelative rejects returns subpath;
	/// otherwise they are joined with one '/', so "a/" and "b" give "a/b".
	/// </summary>
	public static string Combine(string path, string subpath)
	{
		if (string.IsNullOrEmpty(subpath))
			return path;
		if(string.IsNullOrEmpty(path) || !IsRelative(subpath))
			return subpath;
		if (subpath[0] == '/' || (subpath.Length >= 2 && subpath[1] == ':'))
			return subpath;
		return path.TrimEnd('/') + "/" + subpath;
	}
}
