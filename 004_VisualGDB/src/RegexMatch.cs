/*
 * Wraps a .NET regex Match, passing its success, value, index and length straight through; Groups
 * builds wrappers only on first read.
 */
using System.Text.RegularExpressions;

/// <summary>
/// The result of matching a <see cref="MeldeTia.SerializableRegex"/>.
/// </summary>
public class RegexMatch
{
    private readonly Match match;
    private BasicRegexGroup[] groups;

    public RegexMatch(Match match)
    {
        this.match = match;
    }

    public bool Success
    {
        get { return match.Success; }
    }

    public BasicRegexGroup[] Groups
    {
        get
        {
            // The wrappers are built once, one per group with group 0 as the whole match, and the
            // same array is returned on every later read, so a caller that changes it changes it
            // for all.
            if (groups == null)
            {
                groups = new BasicRegexGroup[match.Groups.Count];
                for (int i = 0; i < groups.Length; i++)
                    groups[i] = new BasicRegexGroup(match.Groups[i]);
            }
            return groups;
        }
    }

    public string Value
    {
        get { return match.Value; }
    }

    public int Index
    {
        get { return match.Index; }
    }

    public int Length
    {
        get { return match.Length; }
    }

    public override string ToString()
    {
        return match.Value;
    }
}
