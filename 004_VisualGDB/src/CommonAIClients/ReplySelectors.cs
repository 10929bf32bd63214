namespace CommonAIClients
{
	/// <summary>
	/// JSON paths of the parts of a reply: the message object, its content and role, and the token
	/// counts.
	/// </summary>
	public struct ReplySelectors
	{
		public string Message;
		public string MessageContent;
		public string MessageRole;
		public string PromptTokens;
		public string ReplyTokens;

		/// <summary>
		/// Takes every path that other sets, keeping the current one where other leaves it empty.
		/// </summary>
		public void OverrideSelfWith(ReplySelectors other)
		{
			if (!string.IsNullOrEmpty(other.Message))
				Message = other.Message;
			if (!string.IsNullOrEmpty(other.MessageContent))
				MessageContent = other.MessageContent;
			if (!string.IsNullOrEmpty(other.MessageRole))
				MessageRole = other.MessageRole;
			if (!string.IsNullOrEmpty(other.PromptTokens))
				PromptTokens = other.PromptTokens;
			if (!string.IsNullOrEmpty(other.ReplyTokens))
				ReplyTokens = other.ReplyTokens;
		}
	}
}
