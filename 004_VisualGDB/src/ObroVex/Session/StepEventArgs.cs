namespace ObroVex.Session
{
	/// <summary>
	/// The step that a change of the session's view comes from (none: default).
	/// </summary>
	public struct StepEventArgs
	{
		public readonly SavedAISession.LinearAIEditingStep Step;

		public StepEventArgs(SavedAISession.LinearAIEditingStep step)
		{
			Step = step;
		}
	}
}
