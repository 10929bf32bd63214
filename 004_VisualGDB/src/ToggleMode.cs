/// <summary>
/// Two-state mode in which Disabled is 0, and therefore the default value, and Enabled is 1.
/// </summary>
public enum ToggleMode
{
	Disabled = 0,
	Enabled = 1
}
