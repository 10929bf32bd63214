namespace ObroVex.Engine
{
	/// <summary>
	/// The settings of one code merging strategy (AIEngine.MergingStrategies, one file each): how the
	/// first prompt of a session tells the model to write its edits so that the strategy can merge
	/// them.
	/// </summary>
	public class MergingStrategySetup
	{
		/// <summary>
		/// The strategy's kind (CodeMergingStrategy.GetMergingStrategyReference).
		/// </summary>
		public string ID;

		/// <summary>
		/// The instructions on the reply's format, put after the user's prompt.
		/// </summary>
		public string ReplyFormatInstructions;
	}
}
