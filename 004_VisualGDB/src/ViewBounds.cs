/// <summary>
/// The data range of a GraphView (part of its stand-in): X from b to h (width k), Y from p to e.
/// </summary>
public struct ViewBounds
{
	public readonly double b;
	public readonly double h;
	public readonly double k;
	public readonly double p;
	public readonly double e;

	public ViewBounds(double left, double right, double min, double max)
	{
		b = left;
		h = right;
		k = right - left;
		p = min;
		e = max;
	}
}
