/*
 * Declares chat message origins, a prompt and response token tally, and driver capability flags.
 */
using System;

namespace ObroVex.Interfaces
{
	public enum ChatMessageOrigin
	{
		System,
		User,
		AI,
		Tool
	}

	public struct AccumulatedTokenCounts
	{
		public int PromptTokens;
		public int ResponseTokens;
	}

	/// <summary>
	/// Each value is a distinct power of two, so flags combine by bitwise OR; for example
	/// NeedsAPIKey | FixedEndpoint is 1 + 4 = 5.
	/// </summary>
	[Flags]
	public enum ChatCompletionServiceDriverFlags
	{
		None = 0,
		NeedsAPIKey = 1,
		CanRunLocally = 2,
		FixedEndpoint = 4,
		SupportsTextPrompts = 8
	}
}
