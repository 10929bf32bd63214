/// <summary>
/// A line of a file that a diff hunk was located at (DiffPatcher), numbered from 0.
/// </summary>
public readonly struct LineIndex : System.IEquatable<LineIndex>
{
	public readonly int Value;

	public LineIndex(int value)
	{
		Value = value;
	}

	public bool Equals(LineIndex other) => Value == other.Value;

	public override bool Equals(object obj) => obj is LineIndex other && Equals(other);

	public override int GetHashCode() => Value;

	public override string ToString() => (Value + 1).ToString();
}
