namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// The kinds of text that the memory views colour apart: a word that changed since it was last
	/// read is shown in the colour of a search match.
	/// </summary>
	public enum TokenType
	{
		Normal,
		SearchMatch,
	}
}
