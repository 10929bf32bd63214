namespace VisualGDBExtensibility
{
	/// <summary>
	/// How %NAME% references in environment values are handed to a target: left as they are,
	/// replaced with the values known here, or turned into ${NAME} for the target's shell.
	/// </summary>
	public enum ExpectedEnvironmentStyle
	{
		KeepUnchanged,
		Expanded,
		USP,
	}
}
