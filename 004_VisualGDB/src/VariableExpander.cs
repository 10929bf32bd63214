/*
 * Substitutes named variables in text written in one of four delimiter styles. Each
 * ExpansionSyntax compiles a regex from its escaped delimiters around a capturing name pattern.
 * ReplaceMatches walks the matches and splices in the lookup results. Expand supplies a dictionary
 * lookup that records missing names. ConvertPercentToDollar separately rewrites paired percent
 * signs into a dollar prefix.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public static class VariableExpander
{
    public static readonly ExpansionSyntax BraceSyntax = new ExpansionSyntax("{", "}", null);
    public static readonly ExpansionSyntax DollarBraceSyntax = new ExpansionSyntax("${", "}", null);
    public static readonly ExpansionSyntax DollarParenSyntax = new ExpansionSyntax("$(", ")", null);
    /// <summary>
    /// Percent names accept any run of non-percent characters, including spaces, unlike the default
    /// pattern.
    /// </summary>
    public static readonly ExpansionSyntax PercentSyntax = new ExpansionSyntax("%", "%", "[^%]+");

    public struct ExpansionSyntax
    {
        public readonly string openDelimiter;
        public readonly string closeDelimiter;
        public readonly Regex Pattern;

        public ExpansionSyntax(string openDelimiter, string closeDelimiter, string namePattern = null)
        {
            this.openDelimiter = openDelimiter;
            this.closeDelimiter = closeDelimiter;
            if (namePattern == null)
                namePattern = "[a-zA-Z0-9_\\-\\.:]+";
            Pattern = new Regex(Regex.Escape(openDelimiter) + "(" + namePattern + ")" + Regex.Escape(closeDelimiter));
        }
    }

    public static string Expand(string text, ExpansionSyntax syntax, Dictionary<string, string> values, HashSet<string> misses = null, string defaultValue = null)
    {
        return ReplaceMatches(text, syntax, name =>
        {
            string value;
            if (values.TryGetValue(name, out value))
                return value;
            misses?.Add(name);
            // With a null defaultValue the reference stays in the text as written, but it is still
            // recorded in misses.
            return defaultValue;
        });
    }

    public static string ReplaceMatches(string text, ExpansionSyntax syntax, Func<string, string> lookup)
    {
        // If the opening delimiter never appears, the text is returned without running the regex.
        if (string.IsNullOrEmpty(text) || text.IndexOf(syntax.openDelimiter) == -1)
            return text;

        int position = 0;
        StringBuilder result = new StringBuilder();
        foreach (Match match in syntax.Pattern.Matches(text))
        {
            string name = match.Groups[1].ToString();
            string replacement = lookup != null ? lookup(name) : null;
            // A null replacement leaves position unchanged, so the original match text is copied
            // along with the next span. For example, "a{x}b" with x mapped to "1" gives "a1b".
            if (replacement != null)
            {
                int start = match.Groups[0].Index;
                result.Append(text.Substring(position, start - position));
                result.Append(replacement);
                position = start + match.Groups[0].Length;
            }
        }

        // This copies whatever follows the last replaced match.
        if (position < text.Length)
            result.Append(text.Substring(position));

        return result.ToString();
    }

    public static string ConvertPercentToDollar(string text)
    {
        if (text?.Contains("%") != true)
            return text;

        StringBuilder result = new StringBuilder();
        int position = 0;
        while (position < text.Length)
        {
            int start = text.IndexOf('%', position);
            if (start == -1)
            {
                result.Append(text, position, text.Length - position);
                break;
            }

            int end = text.IndexOf('%', start + 1);
            // A final unpaired percent sign is copied verbatim. For example, "%A%B%" becomes
            // "$AB%", and "50%" stays unchanged.
            if (end == -1)
            {
                result.Append(text, position, text.Length - position);
                break;
            }

            result.Append(text, position, start - position);
            result.Append('$');
            result.Append(text, start + 1, end - start - 1);
            position = end + 1;
        }

        return result.ToString();
    }
}
