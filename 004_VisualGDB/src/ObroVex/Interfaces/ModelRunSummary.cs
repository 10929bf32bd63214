namespace ObroVex.Interfaces
{
	/// <summary>
	/// The figures of one model run (or, added up, of several): tokens, characters, time and cost.
	/// </summary>
	public struct ModelRunSummary
	{
		public string ModelName;
		public int PromptTokens;
		public int ResponseTokens;
		public int TokensReadFromCache;
		public int TokensWrittenToCache;
		/// <summary>
		/// Characters of the prompt's text messages and of the reply.
		/// </summary>
		public int PromptBytes;
		public int ResponseBytes;
		public int TotalMilliseconds;
		public double TotalCost;

		public int TotalTokens => PromptTokens + ResponseTokens;

		/// <summary>
		/// The figures of two runs together; the model name is the later run's, when it has one.
		/// </summary>
		public static ModelRunSummary operator +(ModelRunSummary a, ModelRunSummary b)
		{
			return new ModelRunSummary
			{
				ModelName = b.ModelName ?? a.ModelName,
				PromptTokens = a.PromptTokens + b.PromptTokens,
				ResponseTokens = a.ResponseTokens + b.ResponseTokens,
				TokensReadFromCache = a.TokensReadFromCache + b.TokensReadFromCache,
				TokensWrittenToCache = a.TokensWrittenToCache + b.TokensWrittenToCache,
				PromptBytes = a.PromptBytes + b.PromptBytes,
				ResponseBytes = a.ResponseBytes + b.ResponseBytes,
				TotalMilliseconds = a.TotalMilliseconds + b.TotalMilliseconds,
				TotalCost = a.TotalCost + b.TotalCost,
			};
		}
	}
}
