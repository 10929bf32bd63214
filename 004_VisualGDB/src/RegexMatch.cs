using System.Text.RegularExpressions;

/// <summary>
/// The result of matching a <see cref="MeldeTia.SerializableRegex"/>.
/// </summary>
public class RegexMatch
{
    private readonly Match match;

    public RegexMatch(Match match)
    {
        this.match = match;
    }

    public bool Success
    {
        get { return match.Success; }
    }

    public GroupCollection Groups
    {
        get { return match.Groups; }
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
