using System.Text.RegularExpressions;

/// <summary>
/// A file filter parsed by GlobPatterns.ParseFilter: the glob turned into a regular expression
/// (null for an empty filter) and whether a match includes the file (false for a "-" filter,
/// where a match excludes it).
/// </summary>
public class RegexFilter
{
	public readonly Regex Regex;
	public readonly bool MatchIncludes;

	public RegexFilter(Regex regex, bool matchIncludes)
	{
		Regex = regex;
		MatchIncludes = matchIncludes;
	}
}
