/// <summary>
/// One point of a Series: X (the time of a sample on a graph), Y (its value) and a type, -1 for
/// none.
/// </summary>
public struct SamplePoint
{
	public readonly double X;
	public readonly double Y;
	public readonly int Type;

	public SamplePoint(double x, double y, int type)
	{
		X = x;
		Y = y;
		Type = type;
	}

	public override string ToString()
	{
		return string.Format("({0}, {1})", X, Y);
	}
}
