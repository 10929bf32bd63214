using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using VisualGDB.Core.CMakeClient;

/// <summary>
/// The entries of CMakeCache.txt as the CMake file API's cache reply lists them.
/// </summary>
public class CMakeCache : IArtifactSource
{
	static readonly Regex VariableReference = new Regex(@"\$\{([^${}]+)\}");

	readonly Dictionary<string, string> m_Entries = new Dictionary<string, string>();

	public CMakeCache(CMakeFileAPIModel.Cache cache)
	{
		Source = cache;
		foreach (var entry in cache?.entries ?? new CMakeFileAPIModel.Cache.Entry[0])
			if (entry.name != null)
				m_Entries[entry.name] = entry.value;
		RootEncoder = new CMakeCacheRootEncoder(m_Entries);
	}

	public CMakeFileAPIModel.Cache Source { get; }

	public CMakeCacheRootEncoder RootEncoder { get; }

	/// <summary>
	/// The value of a cache entry, or null when the cache does not hold it.
	/// </summary>
	public string GetValue(string name)
	{
		if (name == null)
			return null;
		m_Entries.TryGetValue(name, out var value);
		return value;
	}

	/// <summary>
	/// Replaces each ${NAME} whose NAME is a cache entry with its value, innermost references first
	/// (so ${A_${B}} works); references to names the cache does not hold stay as written.
	/// </summary>
	public string Expand(string text)
	{
		if (text == null)
			return null;
		for (int pass = 0; pass < 32; pass++)
		{
			bool replaced = false;
			string result = VariableReference.Replace(text, m =>
			{
				string value = GetValue(m.Groups[1].Value);
				if (value == null)
					return m.Value;
				replaced = true;
				return value;
			});
			if (!replaced)
				return result;
			text = result;
		}
		return text;
	}
}
