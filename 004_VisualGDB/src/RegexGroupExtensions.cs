/*
 * Splices a replacement string into the source text in place of a regex group's matched span.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;


public static class RegexGroupExtensions
{
	public static string ReplaceGroup(this Group g, string src, string newValue)
	{
		return src.Substring(0, g.Index) + newValue + src.Substring(g.Index + g.Length);
	}
}
