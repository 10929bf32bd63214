namespace GardaTec
{
	/// <summary>
	/// The window layouts that the IDE switches between: the one for editing and the one while a
	/// debug session runs.
	/// </summary>
	public enum Perspective
	{
		Design,
		Debugging,
	}
}
