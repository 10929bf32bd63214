namespace GardaTec
{
	/// <summary>
	/// How a tool window is shown when a model asks its host for it: with Activate it also takes
	/// the focus.
	/// </summary>
	[System.Flags]
	public enum ToolWindowActivationFlags
	{
		None = 0,
		Activate = 1,
	}
}
