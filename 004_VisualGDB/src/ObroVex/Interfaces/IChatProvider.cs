namespace ObroVex.Interfaces
{
	/// <summary>
	/// A kind of chat-completion service that endpoints can be configured for (the package
	/// registers the evaluation models and one per service profile): its name, the page where its
	/// API keys are made, what it needs, and the client it makes for one endpoint.
	/// </summary>
	public interface IChatProvider
	{
		string ProviderId { get; }
		string HelpUrl { get; }
		string DisplayName { get; }
		string Category { get; }
		ChatCompletionServiceDriverFlags DriverFlags { get; }

		ChatSession CreateDriver(HttpTransport context, ChatCompletionServiceParameters parameters);
	}
}
