using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The source files under a project's directory, indexed by file name, so that the paths that GDB
/// reports (full, relative, or from another machine) are found among the project's files. The
/// directory is read on the first lookup.
/// </summary>
public class SourceFileIndex
{
	static readonly string[] SourceExtensions = { ".c", ".cc", ".cpp", ".cxx", ".c++", ".h", ".hh", ".hpp", ".hxx", ".inl", ".s", ".asm", ".ino" };

	readonly string _RootDirectory;
	Dictionary<string, List<string>> _FilesByName;

	public SourceFileIndex(string rootDirectory)
	{
		_RootDirectory = rootDirectory;
	}

	Dictionary<string, List<string>> FilesByName
	{
		get
		{
			lock (this)
			{
				if (_FilesByName == null)
				{
					_FilesByName = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase);
					if (_RootDirectory != null && Directory.Exists(_RootDirectory))
						foreach (var file in Directory.EnumerateFiles(_RootDirectory, "*", SearchOption.AllDirectories))
						{
							if (!SourceExtensions.Contains(Path.GetExtension(file), StringComparer.InvariantCultureIgnoreCase))
								continue;
							string name = Path.GetFileName(file);
							if (!_FilesByName.TryGetValue(name, out var list))
								_FilesByName[name] = list = new List<string>();
							list.Add(file);
						}
				}
				return _FilesByName;
			}
		}
	}

	/// <summary>
	/// The files that a path reported by GDB stands for: the path itself when it exists here
	/// (a relative path is taken from baseDirectory), else the project's files of that name (with
	/// Strict, only those whose path ends with the reported one). Of several, those under
	/// preferredDirectory come first. Null when none is found.
	/// </summary>
	public string[] FindFilesByNameOrFullPath(string path, string preferredDirectory, string baseDirectory, DebugSession3.LookupStrictness strictness)
	{
		if (string.IsNullOrEmpty(path))
			return null;

		string fullPath = Path.IsPathRooted(path) || baseDirectory == null ? path : Path.Combine(baseDirectory, path);
		if (File.Exists(fullPath))
			return new[] { Path.GetFullPath(fullPath) };

		string normalized = path.Replace('\\', '/');
		if (!FilesByName.TryGetValue(Path.GetFileName(normalized), out var candidates))
			return null;

		var found = candidates.Where(f => strictness != DebugSession3.LookupStrictness.Strict || f.Replace('\\', '/').EndsWith("/" + normalized.TrimStart('/'), StringComparison.InvariantCultureIgnoreCase));
		if (preferredDirectory != null)
			found = found.OrderBy(f => f.StartsWith(preferredDirectory, StringComparison.InvariantCultureIgnoreCase) ? 0 : 1);
		var result = found.ToArray();
		return result.Length == 0 ? null : result;
	}
}
