using System.Collections.Generic;

/// <summary>
/// Paths on the remote (POSIX) side, separated by '/' whatever the local system uses.
/// </summary>
public static class UnixPath
{
	/// <summary>
	/// Drops empty and "." parts and resolves ".."; "/a//b/./c/../d/" gives "/a/b/d". A ".."
	/// above a relative start is kept, one above the root is dropped.
	/// </summary>
	public static string NormalizePath(string path)
	{
		if (string.IsNullOrEmpty(path))
			return path;
		bool absolute = path.StartsWith("/");
		var parts = new List<string>();
		foreach (var part in path.Split('/'))
		{
			if (part == "" || part == ".")
				continue;
			if (part == "..")
			{
				if (parts.Count > 0 && parts[parts.Count - 1] != "..")
					parts.RemoveAt(parts.Count - 1);
				else if (!absolute)
					parts.Add(part);
				continue;
			}
			parts.Add(part);
		}
		string result = string.Join("/", parts);
		return absolute ? "/" + result : (result == "" ? "." : result);
	}

	public static bool IsRelative(string path)
	{
		return !path.StartsWith("/");
	}

	/// <summary>
	/// The part before the last '/': "/home/user/a.txt" gives "/home/user", "/a" gives "/",
	/// and a name without '/' gives "".
	/// </summary>
	public static string GetDirectoryName(string path)
	{
		if (path == null)
			return null;
		path = path.TrimEnd('/');
		int idx = path.LastIndexOf('/');
		if (idx == -1)
			return "";
		return idx == 0 ? "/" : path.Substring(0, idx);
	}

	public static string GetFileName(string path)
	{
		if (path == null)
			return null;
		int idx = path.LastIndexOf('/');
		return idx == -1 ? path : path.Substring(idx + 1);
	}

	/// <summary>
	/// The file name without its last extension: "src/main.c" gives "main"; a name that starts
	/// with its only dot (".bashrc") is kept whole.
	/// </summary>
	public static string GetFileNameWithoutExtension(string path)
	{
		string name = GetFileName(path);
		int dot = name?.LastIndexOf('.') ?? -1;
		return dot > 0 ? name.Substring(0, dot) : name;
	}

	public static string Combine(string dir, string name)
	{
		if (string.IsNullOrEmpty(dir) || name.StartsWith("/"))
			return name;
		return dir.TrimEnd('/') + "/" + name;
	}
}
