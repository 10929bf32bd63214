namespace ObroVex.Interfaces
{
	/// <summary>
	/// What a model run gave back: the reply messages and the figures of the run.
	/// </summary>
	public struct ModelRunOutcome
	{
		public ModelRunSummary Summary;
		public ChatMessageBase[] Messages;
	}
}
