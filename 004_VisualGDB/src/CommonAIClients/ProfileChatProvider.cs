using ObroVex.Interfaces;

namespace CommonAIClients
{
	/// <summary>
	/// The provider of a service described by a profile (an .aiservice file): its summary names it,
	/// and its clients are ProfileChatClients of the profile.
	/// </summary>
	public class ProfileChatProvider : IChatProvider
	{
		public readonly AIServiceClientProfile Profile;

		public ProfileChatProvider(AIServiceClientProfile profile)
		{
			Profile = profile;
		}

		public string ProviderId => Profile.Summary.ID;
		public string HelpUrl => Profile.Summary.APIKeyURL;
		public string DisplayName => Profile.Summary.Name;
		public string Category => null;
		public ChatCompletionServiceDriverFlags DriverFlags => Profile.Summary.Flags;

		public ChatSession CreateDriver(HttpTransport context, ChatCompletionServiceParameters parameters)
		{
			return new ProfileChatClient(context, parameters, Profile);
		}
	}
}
