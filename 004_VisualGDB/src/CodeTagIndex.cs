using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;

/// <summary>
/// The code tags of source files, by which integration tests name places in the code: a comment
/// "// @Name" (or "/* @Name */") marks the line it stands on, and a breakpoint request for the tag
/// goes to the line after it. Each file is read once, the first time one of its tags is asked for.
/// </summary>
internal class CodeTagIndex
{
	static readonly Regex TagRegex = new Regex(@"(//|/\*)\s*@(?<name>[A-Za-z_][\w.\-]*)\b");

	readonly Dictionary<string, Dictionary<string, int>> _Files = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The file and 1-based line of the tag; File is null when the file has no such tag or cannot
	/// be read.
	/// </summary>
	public FileAndLine TryLookupTag(string file, string tagName)
	{
		Dictionary<string, int> tags;
		lock (_Files)
		{
			if (!_Files.TryGetValue(file, out tags))
				_Files[file] = tags = ReadTags(file);
		}

		int line;
		if (tags != null && tagName != null && tags.TryGetValue(tagName, out line))
			return new FileAndLine(file, line);
		return default(FileAndLine);
	}

	/// <summary>
	/// A tag that stands twice in a file names its first place.
	/// </summary>
	static Dictionary<string, int> ReadTags(string file)
	{
		if (!File.Exists(file))
			return null;
		var result = new Dictionary<string, int>();
		string[] lines = File.ReadAllLines(file);
		for (int i = 0; i < lines.Length; i++)
		{
			foreach (Match m in TagRegex.Matches(lines[i]))
			{
				string name = m.Groups["name"].Value;
				if (!result.ContainsKey(name))
					result[name] = i + 1;
			}
		}
		return result;
	}
}
