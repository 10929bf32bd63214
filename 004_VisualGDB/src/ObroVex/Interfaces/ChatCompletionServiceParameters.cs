namespace ObroVex.Interfaces
{
	/// <summary>
	/// Where and how a chat-completion service is reached: its endpoint, the API key, and whether
	/// replies are streamed chunk by chunk.
	/// </summary>
	public struct ChatCompletionServiceParameters
	{
		public string URL;
		public string APIKey;
		public bool UseStreamingMode;

		/// <summary>
		/// The endpoint with a request path after it: "https://host/v1/" and "chat/completions"
		/// give "https://host/v1/chat/completions"; a null path gives the endpoint itself.
		/// </summary>
		public string MakeURL(string path)
		{
			if (string.IsNullOrEmpty(path))
				return URL;
			return (URL ?? "").TrimEnd('/') + "/" + path.TrimStart('/');
		}
	}
}
