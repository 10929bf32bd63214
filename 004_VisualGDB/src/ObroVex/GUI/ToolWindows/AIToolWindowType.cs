namespace ObroVex.GUI.ToolWindows
{
	/// <summary>
	/// The tool windows that the AI editors ask the IDE to show (AIEngine.ToolWindowRoot).
	/// </summary>
	public enum AIToolWindowType
	{
		RegexTesting,
		/// <summary>
		/// The AI session window (AdvancedLinearSessionWindow) that shows the open session.
		/// </summary>
		Session,
	}
}
