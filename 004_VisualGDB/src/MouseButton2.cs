/// <summary>
/// The mouse button of a terminal mouse event.
/// </summary>
public enum MouseButton2
{
	None,
	Left2,
	Middle2,
	Right2
}
