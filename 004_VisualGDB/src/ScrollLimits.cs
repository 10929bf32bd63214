/// <summary>
/// The range of a docked scrollbar: its smallest and largest value and the page step.
/// </summary>
public struct ScrollLimits
{
	public int Minimum;
	public int Maximum;
	public int LargeChange;
}
