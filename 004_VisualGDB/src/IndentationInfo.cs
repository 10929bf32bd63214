/// <summary>
/// How a diff hunk's indentation differs from the file's where it was located (DiffPatcher): the
/// leading whitespace of the hunk's first line and of the file's line that it matched. When they
/// differ (the hunk was matched ignoring indentation), the hunk's added lines are moved from the
/// one to the other.
/// </summary>
public readonly struct IndentationInfo : System.IEquatable<IndentationInfo>
{
	public readonly string HunkIndentation;
	public readonly string FileIndentation;

	public IndentationInfo(string hunkIndentation, string fileIndentation)
	{
		HunkIndentation = hunkIndentation ?? "";
		FileIndentation = fileIndentation ?? "";
	}

	public bool IsShifted => (HunkIndentation ?? "") != (FileIndentation ?? "");

	/// <summary>
	/// The line with its leading whitespace mapped from the hunk's indentation to the file's.
	/// </summary>
	public string Apply(string line, IndentOptions options)
	{
		var leading = Indentation.GetLeadingWhitespace(line);
		return Indentation.MergeIndentation(leading, HunkIndentation ?? "", FileIndentation ?? "", options) + line.Substring(leading.Length);
	}

	public bool Equals(IndentationInfo other) => HunkIndentation == other.HunkIndentation && FileIndentation == other.FileIndentation;

	public override bool Equals(object obj) => obj is IndentationInfo other && Equals(other);

	public override int GetHashCode() => (HunkIndentation ?? "").GetHashCode() * 31 + (FileIndentation ?? "").GetHashCode();

	public override string ToString() => "'" + HunkIndentation + "' -> '" + FileIndentation + "'";
}
