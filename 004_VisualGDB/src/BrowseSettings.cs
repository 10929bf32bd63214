using System;
using System.IO;

/// <summary>
/// The path of a project tree node: a file or folder path, or a pseudo-URL such as
/// "vfilter://target/Sources" for nodes that stand for no file. A file or folder of a project also
/// has the path where it is on this computer (LocalPath); for a project on another machine, Path
/// is the path there.
/// </summary>
public struct BrowseSettings
{
	public readonly string Path;

	/// <summary>
	/// Where the file or folder is on this computer; null for a pseudo-URL.
	/// </summary>
	public readonly string LocalPath;

	/// <summary>
	/// True when Path is a path on another machine (LocalPath is then its copy here).
	/// </summary>
	public readonly bool IsRemote;

	public BrowseSettings(string path)
	{
		Path = path;
		LocalPath = null;
		IsRemote = false;
	}

	public BrowseSettings(string path, string localPath, bool isRemote)
	{
		Path = path;
		LocalPath = localPath;
		IsRemote = isRemote;
	}

	/// <summary>
	/// False for the default value (no path).
	/// </summary>
	public bool IsSet => Path != null;

	/// <summary>
	/// The last segment of the path (a trailing slash is ignored).
	/// </summary>
	public string Name
	{
		get
		{
			if (Path == null)
				return null;
			string path = Path.TrimEnd('/', '\\');
			int pos = path.LastIndexOfAny(new[] { '/', '\\' });
			return pos == -1 ? path : path.Substring(pos + 1);
		}
	}

	public bool Exists => LocalPath != null && (File.Exists(LocalPath) || Directory.Exists(LocalPath));

	public FileLocation GetLocation() => new FileLocation(Path);

	/// <summary>
	/// The file or folder of the given name in this folder.
	/// </summary>
	public BrowseSettings GetChild(string name)
	{
		return new BrowseSettings(Combine(Path, name), LocalPath == null ? null : Combine(LocalPath, name), IsRemote);
	}

	/// <summary>
	/// The folder that holds this one; the default value when the path has no parent (a root).
	/// </summary>
	public BrowseSettings GetParent()
	{
		string parent = ParentOf(Path);
		if (parent == null)
			return default(BrowseSettings);
		return new BrowseSettings(parent, LocalPath == null ? null : ParentOf(LocalPath), IsRemote);
	}

	/// <summary>
	/// True when this path is the given folder or lies below it (compared without case except for
	/// Unix paths).
	/// </summary>
	public bool IsWithin(BrowseSettings folder)
	{
		if (Path == null || folder.Path == null)
			return false;
		string root = folder.Path.TrimEnd('/', '\\');
		string path = Path.TrimEnd('/', '\\');
		StringComparison comparison = PathUtil.GetPathComparer(root);
		if (string.Equals(path, root, comparison))
			return true;
		return path.Length > root.Length && path.StartsWith(root, comparison) && (path[root.Length] == '/' || path[root.Length] == '\\');
	}

	/// <summary>
	/// True when the path names this node's file or folder (compared without case except for Unix
	/// paths, ignoring a trailing slash and the kind of slashes).
	/// </summary>
	public bool Matches(string path)
	{
		if (Path == null || path == null)
			return Path == path;
		return string.Equals(Path.TrimEnd('/', '\\').Replace('\\', '/'), path.TrimEnd('/', '\\').Replace('\\', '/'), PathUtil.GetPathComparer(Path));
	}

	static string Combine(string folder, string name)
	{
		if (string.IsNullOrEmpty(folder))
			return name;
		// A Unix path (remote, or a pseudo-URL) keeps forward slashes.
		char separator = folder.Contains("\\") && !folder.Contains("/") ? '\\' : '/';
		return folder.TrimEnd('/', '\\') + separator + name;
	}

	static string ParentOf(string path)
	{
		string trimmed = path?.TrimEnd('/', '\\');
		if (string.IsNullOrEmpty(trimmed))
			return null;
		int pos = trimmed.LastIndexOfAny(new[] { '/', '\\' });
		if (pos < 0)
			return null;
		// The parent of "/usr" is "/", the parent of "C:\dir" is "C:\".
		if (pos == 0 || (pos == 2 && trimmed[1] == ':'))
			return trimmed.Substring(0, pos + 1);
		return trimmed.Substring(0, pos);
	}

	public override string ToString() => Path;
}
