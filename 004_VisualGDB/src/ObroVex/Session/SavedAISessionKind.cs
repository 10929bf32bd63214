namespace ObroVex.Session
{
	/// <summary>
	/// What an AI session was started for. Editing is the first member, so a session that does not
	/// say reads as an editing one.
	/// </summary>
	public enum SavedAISessionKind
	{
		Editing,
		Debugging,
	}
}
