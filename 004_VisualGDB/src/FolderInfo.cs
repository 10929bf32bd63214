using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// A root directory that project entries (ComponentEntry) are resolved against.
/// </summary>
public class FolderInfo
{
	public readonly string Path;
	public readonly PathKind Kind;

	public FolderInfo(string path, PathKind kind)
	{
		Path = path;
		Kind = kind;
	}

	public string DefaultLocation => Path;

	/// <summary>
	/// The entry for the directory itself.
	/// </summary>
	public ComponentEntry RootPath => new ComponentEntry(this, ".");

	/// <summary>
	/// A relative path is taken under this directory; an absolute one is kept and its relative
	/// form computed.
	/// </summary>
	public ComponentEntry CreateEntry(string path) => new ComponentEntry(this, path);

	public ComponentEntry Combine(string path) => CreateEntry(path);
	public ComponentEntry GetEntry(string path) => CreateEntry(path);
	public ComponentEntry GetItem(string path) => CreateEntry(path);
	public ComponentEntry Resolve(string path) => CreateEntry(path);
	public ComponentEntry Relativize(string path) => CreateEntry(path);
	public ComponentEntry c(string path) => CreateEntry(path);

	public string GetRelativePath(string fullPath)
	{
		if (string.IsNullOrEmpty(Path) || !System.IO.Path.IsPathRooted(fullPath))
			return fullPath;
		char[] separators = { '\\', '/' };
		string[] rootParts = System.IO.Path.GetFullPath(Path).Split(separators, StringSplitOptions.RemoveEmptyEntries);
		string[] parts = System.IO.Path.GetFullPath(fullPath).Split(separators, StringSplitOptions.RemoveEmptyEntries);
		int common = 0;
		while (common < rootParts.Length && common < parts.Length && string.Equals(rootParts[common], parts[common], StringComparison.OrdinalIgnoreCase))
			common++;
		// Paths on different drives have nothing in common and stay absolute.
		if (common == 0)
			return fullPath;
		var result = new List<string>();
		for (int i = common; i < rootParts.Length; i++)
			result.Add("..");
		for (int i = common; i < parts.Length; i++)
			result.Add(parts[i]);
		return result.Count == 0 ? "." : string.Join(System.IO.Path.DirectorySeparatorChar.ToString(), result);
	}

	public override string ToString() => Path;
}
