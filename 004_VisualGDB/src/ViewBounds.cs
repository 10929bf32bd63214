/// <summary>
/// The data range of a GraphView (part of its stand-in): X from Left to Right (width Width), Y from Min to Max.
/// </summary>
public struct ViewBounds
{
	public readonly double Left;
	public readonly double Right;
	public readonly double Width;
	public readonly double Min;
	public readonly double Max;

	public ViewBounds(double left, double right, double min, double max)
	{
		Left = left;
		Right = right;
		Width = right - left;
		Min = min;
		Max = max;
	}
}
