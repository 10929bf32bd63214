/// <summary>
/// A place in a log document: a line and a column in it.
/// </summary>
public struct LogReference
{
	public readonly int Line;
	public readonly int Column;

	public LogReference(int line, int column)
	{
		Line = line;
		Column = column;
	}
}
