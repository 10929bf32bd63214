/// <summary>
/// Two-state enum; Off is 0, so default and uninitialized values read as Off.
/// </summary>
public enum ToggleState3
{
	Off = 0,
	On = 1,
}
