using System;
using ObroVex.Interfaces;

namespace ObroVex.Engine
{
	/// <summary>
	/// A configured model of an endpoint, as the engine's model store keeps it: its key, the
	/// values of its configuration entries, and what its runs have used so far.
	/// </summary>
	public class LanguageModelSetup
	{
		public LanguageModelKey Key;
		public string DisplayName;
		public ModelParameter[] Parameters;
		public UsageStatistics Statistics = new UsageStatistics();

		public struct ModelParameter
		{
			public string ID;
			public string Value;
		}

		public class UsageStatistics
		{
			public int RunCount;
			public long PromptTokens;
			public long ResponseTokens;
			public double TotalCost;
			public DateTime LastUsed;

			/// <summary>
			/// Adds the figures of a run; a run without a time counts as now.
			/// </summary>
			public void Update(ModelRunSummary summary, DateTime time)
			{
				RunCount++;
				PromptTokens += summary.PromptTokens;
				ResponseTokens += summary.ResponseTokens;
				TotalCost += summary.TotalCost;
				LastUsed = time == default(DateTime) ? DateTime.Now : time;
			}
		}
	}
}
