using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// The ignore files of a build tool (mbed's .mbedignore) that exclude paths from the build: each
/// line of such a file is a pattern (* any text, ? one character, [set] one of a set) for the
/// paths below the file's folder, relative to it with forward slashes; a path is excluded when a
/// pattern of the ignore file in one of its parent folders matches it or one of its parent folders
/// ("drivers/*" excludes everything under drivers). Empty lines and lines starting with # are no
/// patterns. The files are read once.
/// </summary>
internal class IgnoreFileMatcher
{
	readonly string _FileName;
	readonly Dictionary<string, IgnoreRule[]> _RulesByDirectory = new Dictionary<string, IgnoreRule[]>(StringComparer.InvariantCultureIgnoreCase);

	public IgnoreFileMatcher(string fileName)
	{
		_FileName = fileName;
	}

	/// <summary>
	/// A pattern of an ignore file.
	/// </summary>
	public class IgnoreRule
	{
		public string MbedIgnoreFilePath;
		public string Pattern;
		internal Regex Expression;
	}

	IgnoreRule[] GetRules(string directory)
	{
		lock (_RulesByDirectory)
		{
			if (!_RulesByDirectory.TryGetValue(directory, out var rules))
			{
				string file = Path.Combine(directory, _FileName);
				rules = new IgnoreRule[0];
				if (File.Exists(file))
					rules = File.ReadAllLines(file)
						.Where(l => l.Trim() != "" && !l.TrimStart().StartsWith("#"))
						.Select(l => new IgnoreRule { MbedIgnoreFilePath = file, Pattern = l, Expression = ToRegex(l.Trim()) })
						.ToArray();
				_RulesByDirectory[directory] = rules;
			}
			return rules;
		}
	}

	static Regex ToRegex(string pattern)
	{
		string text = "^";
		for (int i = 0; i < pattern.Length; i++)
		{
			char c = pattern[i];
			if (c == '*')
				text += ".*";
			else if (c == '?')
				text += ".";
			else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
			{
				int end = pattern.IndexOf(']', i + 1);
				string set = pattern.Substring(i + 1, end - i - 1);
				text += "[" + (set.StartsWith("!") ? "^" + Regex.Escape(set.Substring(1)) : Regex.Escape(set)) + "]";
				i = end;
			}
			else
				text += Regex.Escape(c.ToString());
		}
		return new Regex(text + "$", RegexOptions.IgnoreCase);
	}

	/// <summary>
	/// Whether an ignore file excludes the path; the rules that do are added to matchedRules when
	/// it is given.
	/// </summary>
	public bool IsIgnored(string path, List<IgnoreRule> matchedRules)
	{
		string fullPath = Path.GetFullPath(path);
		bool ignored = false;
		for (string dir = Path.GetDirectoryName(fullPath); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
		{
			var rules = GetRules(dir);
			if (rules.Length == 0)
				continue;

			string relativePath = fullPath.Substring(dir.Length).TrimStart('\\', '/').Replace('\\', '/');
			var candidates = new List<string>();
			string[] components = relativePath.Split('/');
			for (int i = 1; i <= components.Length; i++)
				candidates.Add(string.Join("/", components.Take(i)));

			foreach (var rule in rules)
			{
				if (candidates.Any(c => rule.Expression.IsMatch(c) || rule.Expression.IsMatch(c + "/")))
				{
					ignored = true;
					if (matchedRules == null)
						return true;
					matchedRules.Add(rule);
				}
			}
		}
		return ignored;
	}
}
