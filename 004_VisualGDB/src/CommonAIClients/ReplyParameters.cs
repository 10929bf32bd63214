/*
 * Pairs a streaming line prefix and end marker with two ReplySelectors sets: one for normal
 * replies and one for streaming mode.
 */
namespace CommonAIClients
{
	public struct ReplyParameters
	{
		public string StreamingModeLinePrefix;
		public string StreamingModeEOF;

		public ReplySelectors Selectors;
		public ReplySelectors StreamingModeSelectors;
	}
}
