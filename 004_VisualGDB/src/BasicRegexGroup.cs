using System.Text.RegularExpressions;

/// <summary>
/// One group of a regular expression match: where it stands in the matched text and what it holds.
/// </summary>
public class BasicRegexGroup
{
	public readonly string Value;
	public readonly int Index;
	public readonly int Length;
	public readonly bool Success;

	public BasicRegexGroup(Group group)
	{
		Value = group.Value;
		Index = group.Index;
		Length = group.Length;
		Success = group.Success;
	}

	public override string ToString() => Value;
}
