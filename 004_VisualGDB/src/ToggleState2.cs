/// <summary>
/// Two-state value in which Off is 0, the default for an unassigned field, and On is 1.
/// </summary>
public enum ToggleState2
{
	Off = 0,
	On = 1
}
