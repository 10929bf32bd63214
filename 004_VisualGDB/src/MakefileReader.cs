using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Reads the variable assignments of a makefile (such as the makefiles that Vitis generates for a
/// BSP and its libraries) without expanding them.
/// </summary>
static class MakefileReader
{
	static readonly Regex Assignment = new Regex(@"^(?:export\s+|override\s+)?([A-Za-z0-9_.\-]+)\s*(\+=|\?=|:::=|::=|:=|!=|=)\s*(.*)$");

	/// <summary>
	/// Variable name => value as written. Continued lines are joined with a space, comments and
	/// recipe lines are skipped; "+=" appends with a space and "?=" keeps an earlier value.
	/// </summary>
	public static Dictionary<string, string> ParseMakefile(string makefile)
	{
		var result = new Dictionary<string, string>();
		var lines = File.ReadAllLines(makefile);
		for (int i = 0; i < lines.Length; i++)
		{
			if (lines[i].StartsWith("\t"))
				continue;

			string line = lines[i];
			while (line.EndsWith("\\") && i + 1 < lines.Length)
				line = line.Substring(0, line.Length - 1).TrimEnd() + " " + lines[++i].Trim();

			int comment = line.IndexOf('#');
			if (comment >= 0)
				line = line.Substring(0, comment);

			var m = Assignment.Match(line.Trim());
			if (!m.Success)
				continue;

			string name = m.Groups[1].Value, op = m.Groups[2].Value, value = m.Groups[3].Value.Trim();
			if (op == "+=" && result.TryGetValue(name, out var previous) && previous != "")
				result[name] = previous + " " + value;
			else if (op != "?=" || !result.ContainsKey(name))
				result[name] = value;
		}
		return result;
	}
}
