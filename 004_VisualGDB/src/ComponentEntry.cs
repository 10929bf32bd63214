using System;
using System.IO;

/// <summary>
/// A file or directory of a project, kept as a root directory and a path relative to it. Two
/// entries are equal when they name the same full path (ignoring case).
/// </summary>
public class ComponentEntry
{
	public readonly FolderInfo Root;

	/// <summary>
	/// The path as it was given, before it was made relative to the root.
	/// </summary>
	public readonly string OriginalValue;

	public readonly string RelativePath;

	public ComponentEntry(FolderInfo root, string path)
	{
		Root = root;
		OriginalValue = path;
		RelativePath = root?.GetRelativePath(path) ?? path;
	}

	public string FullPath
	{
		get
		{
			if (string.IsNullOrEmpty(Root?.Path))
				return RelativePath;
			if (RelativePath == "." || string.IsNullOrEmpty(RelativePath))
				return Root.Path;
			return System.IO.Path.GetFullPath(System.IO.Path.Combine(Root.Path, RelativePath));
		}
	}

	public string AbsolutePath => FullPath;
	public string FilePath => FullPath;
	public string FullText => FullPath;
	public string k => FullPath;

	public string Path => RelativePath;
	public string b => RelativePath;
	public string DisplayPath => RelativePath;

	public string FileName => System.IO.Path.GetFileName(RelativePath.TrimEnd('/', '\\'));
	public string Name => FileName;
	public string e => FileName;

	public bool HasExtension(string extension, bool caseSensitive)
	{
		return string.Equals(System.IO.Path.GetExtension(RelativePath), extension, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// The same file under another root; a file outside that root gets a path starting with "..".
	/// </summary>
	public ComponentEntry MakeRelativeTo(FolderInfo root) => new ComponentEntry(root, FullPath);

	public ComponentEntry GetLocation(FolderInfo root) => MakeRelativeTo(root);
	public ComponentEntry MakeRelativePathTo(FolderInfo root) => MakeRelativeTo(root);

	/// <summary>
	/// Another entry under the same root.
	/// </summary>
	public ComponentEntry GetRelatedItem(string path) => new ComponentEntry(Root, path);

	/// <summary>
	/// The entry below this one (this entry taken as a directory).
	/// </summary>
	public ComponentEntry t(string name)
	{
		if (RelativePath == "." || string.IsNullOrEmpty(RelativePath))
			return new ComponentEntry(Root, name);
		return new ComponentEntry(Root, System.IO.Path.Combine(RelativePath, name));
	}

	public ComponentEntry i(string segment) => t(segment);

	public ComponentEntry WithFileName(string newName)
	{
		string dir = System.IO.Path.GetDirectoryName(RelativePath);
		return new ComponentEntry(Root, string.IsNullOrEmpty(dir) ? newName : System.IO.Path.Combine(dir, newName));
	}

	public ComponentEntry s(string newName) => WithFileName(newName);

	public ComponentEntry WithPath(string path) => new ComponentEntry(Root, path);

	/// <summary>
	/// This entry taken as the root directory of other entries.
	/// </summary>
	public FolderInfo ToFolder() => new FolderInfo(FullPath, Root?.Kind ?? PathKind.Default);

	public override bool Equals(object obj)
	{
		return obj is ComponentEntry other && string.Equals(FullPath, other.FullPath, StringComparison.OrdinalIgnoreCase);
	}

	public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(FullPath ?? "");

	public override string ToString() => FullPath;
}
