namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// One point of a graph series.
	/// </summary>
	public struct DataPoint
	{
		public readonly double X;
		public readonly double Y;

		public DataPoint(double x, double y)
		{
			X = x;
			Y = y;
		}

		public override string ToString() => $"({X}, {Y})";
	}
}
