/*
 * Compiles semicolon-separated wildcard lists into anchored regexes. ParseFilter reads a leading
 * '-' and optional quotes, then hands the regex and a match flag to RegexFilter.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class GlobPatterns
{
	public static Regex ToGlobRegex(string pattern, bool noCase = false, bool checkPath = false)
	{
		// The backslash comes first in this list, so the backslashes added for later characters
		// are not escaped again.
		string metas = "\\/[]().{}-+";
		for(int i = 0; i < metas.Length; i++)
			pattern = pattern.Replace(metas.Substring(i, 1), "\\" + metas.Substring(i, 1));
		pattern = pattern.Replace("*", ".*");
		pattern = pattern.Replace("?", ".");
		StringBuilder sb = new StringBuilder();
		if (checkPath)
			sb.Append(@"(^|.*/)(");
		else
			sb.Append("^(");
		bool first = true;
		foreach (string p in pattern.Split(';'))
		{
			if (first)
				first = false;
			else
				sb.Append("|");
			sb.Append(p);
		}

		sb.Append(")$");
		if (noCase)
		{
			return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
		}
		else
		{
			return new Regex(sb.ToString(),RegexOptions.Compiled);
		}
	}

	public static RegexFilter ParseFilter(string str, bool noCase = false)
	{
		// An empty string, a lone "-" or "-" followed by empty quotes gives a filter with no
		// regex.
		if (string.IsNullOrEmpty(str) || str == "-" || str == "-\"\"")
			return new RegexFilter(null, false);
		// A leading '-' clears this flag before the quotes are stripped.
		bool mathchExcludes = true;
		if (str.StartsWith("-"))
		{
			mathchExcludes = false;
			str = str.Substring(1);
		}
		if (str.Length >= 2 && str.StartsWith("\"") && str.EndsWith("\""))
			str = str.Substring(1, str.Length - 2);
		return new RegexFilter(ToGlobRegex(str, noCase, false), mathchExcludes);
	}

}
