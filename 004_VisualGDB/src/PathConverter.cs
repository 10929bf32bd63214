using System;
using System.IO;

/// <summary>
/// Turns the paths of an imported project's files (full ones from a new import, or ones relative
/// to the CMake file's directory from the profile of the previous import) into the form that the
/// CMake file lists them in, so that old and new lists compare like with like: a file under the
/// imported project's base directory relative to the CMake file's directory, any other file by
/// its full path, both with forward slashes.
/// </summary>
public class PathConverter
{
	readonly string _CMakeDirectory;
	readonly string _BaseDirectory;

	/// <summary>
	/// The imported project (its target) whose paths this converts.
	/// </summary>
	public readonly string Name;

	PathConverter(string cmakeDirectory, string baseDirectory, string name)
	{
		_CMakeDirectory = Path.GetFullPath(cmakeDirectory);
		_BaseDirectory = Path.GetFullPath(baseDirectory ?? cmakeDirectory);
		Name = name;
	}

	public static PathConverter Create(string cmakeDirectory, string baseDirectory, string name) => new PathConverter(cmakeDirectory, baseDirectory, name);

	/// <summary>
	/// With absolute set, the full path is given even for a file under the base directory.
	/// </summary>
	public string Convert(string path, bool absolute)
	{
		if (path == null)
			return null;
		string fullPath = Path.GetFullPath(Path.Combine(_CMakeDirectory, PathUtil.ToNativePath(path)));
		if (!absolute && IsUnder(fullPath, _BaseDirectory))
			return (NativePath.GetRelativePath2(_CMakeDirectory, fullPath, false) ?? fullPath).Replace('\\', '/');
		return fullPath.Replace('\\', '/');
	}

	static bool IsUnder(string path, string directory)
	{
		string prefix = directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
		return path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase) || string.Equals(path, directory.TrimEnd('\\', '/'), StringComparison.InvariantCultureIgnoreCase);
	}
}
