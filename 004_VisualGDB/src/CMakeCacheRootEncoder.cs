using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// Writes a path that lies under a root directory named in the CMake cache (an entry whose name ends
/// with _ROOT) as ${NAME}/rest, as the project's files refer to it portably.
/// </summary>
public class CMakeCacheRootEncoder
{
	readonly KeyValuePair<string, string>[] m_Roots;

	public CMakeCacheRootEncoder(IEnumerable<KeyValuePair<string, string>> entries)
	{
		// The deepest root first, so a root nested in another wins.
		m_Roots = entries.Where(e => e.Key.EndsWith("_ROOT", StringComparison.Ordinal) && !string.IsNullOrEmpty(e.Value) && IsRooted(e.Value))
			.Select(e => new KeyValuePair<string, string>(e.Key, Normalize(e.Value)))
			.OrderByDescending(e => e.Value.Length)
			.ToArray();
	}

	static bool IsRooted(string path)
	{
		try
		{
			return Path.IsPathRooted(path);
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	static string Normalize(string path) => path.Replace('\\', '/').TrimEnd('/');

	/// <summary>
	/// The path under the deepest cache root that holds it, or null when none does.
	/// </summary>
	public string Encode(string path)
	{
		if (string.IsNullOrEmpty(path))
			return null;
		string normalized = Normalize(path);
		foreach (var root in m_Roots)
		{
			if (normalized.Equals(root.Value, StringComparison.InvariantCultureIgnoreCase))
				return "${" + root.Key + "}";
			if (normalized.StartsWith(root.Value + "/", StringComparison.InvariantCultureIgnoreCase))
				return "${" + root.Key + "}" + normalized.Substring(root.Value.Length);
		}
		return null;
	}
}
