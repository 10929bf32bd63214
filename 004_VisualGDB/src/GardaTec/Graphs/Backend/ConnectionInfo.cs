namespace GardaTec.Graphs.Backend
{
	/// <summary>
	/// A series of graph points in X order, read by index. A point whose X is NaN is a gap.
	/// </summary>
	public interface ConnectionInfo
	{
		int Length { get; }
		double GetX(int index);
		double GetY(int index);
	}
}
