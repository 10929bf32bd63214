/// <summary>
/// Two states; Off is 0, so it is the default.
/// </summary>
public enum ToggleState
{
	Off,
	On
}
