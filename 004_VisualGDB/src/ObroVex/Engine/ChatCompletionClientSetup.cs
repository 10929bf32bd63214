using ObroVex.Interfaces;

namespace ObroVex.Engine
{
	/// <summary>
	/// A configured AI endpoint (what the model import wizard sets up): the service provider it
	/// uses and where and how that service is reached. Its models are LanguageModelSetups keyed by
	/// its ID.
	/// </summary>
	public class ChatCompletionClientSetup
	{
		public string ID;
		public string ProviderID;
		public string DisplayName;
		public ChatCompletionServiceParameters Parameters;
	}
}
