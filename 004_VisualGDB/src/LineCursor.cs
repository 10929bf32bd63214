/// <summary>
/// A character cell of a terminal screen: its column and line, both from 0.
/// </summary>
public struct LineCursor
{
	public readonly int Column;

	public readonly int Line;

	public LineCursor(int column, int line)
	{
		Column = column;
		Line = line;
	}

	public static bool operator ==(LineCursor a, LineCursor b) => a.Column == b.Column && a.Line == b.Line;

	public static bool operator !=(LineCursor a, LineCursor b) => !(a == b);

	public override bool Equals(object obj) => obj is LineCursor other && this == other;

	public override int GetHashCode() => Column * 31 + Line;
}
