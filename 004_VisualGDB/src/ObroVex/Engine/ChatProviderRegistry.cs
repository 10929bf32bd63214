using System.Collections.Generic;
using System.Linq;
using ObroVex.Interfaces;

namespace ObroVex.Engine
{
	/// <summary>
	/// The kinds of chat-completion services that the engine's endpoints can use, by provider ID;
	/// a provider registered again under the same ID replaces the earlier one.
	/// </summary>
	public class ChatProviderRegistry
	{
		readonly Dictionary<string, IChatProvider> _Providers = new Dictionary<string, IChatProvider>();

		public void Register(IChatProvider provider)
		{
			lock (_Providers)
				_Providers[provider.ProviderId] = provider;
		}

		/// <summary>
		/// The registered providers, by display name.
		/// </summary>
		public IChatProvider[] All
		{
			get
			{
				lock (_Providers)
					return _Providers.Values.OrderBy(p => p.DisplayName).ToArray();
			}
		}

		public IChatProvider Find(string providerId)
		{
			if (providerId == null)
				return null;
			lock (_Providers)
				return _Providers.TryGetValue(providerId, out var provider) ? provider : null;
		}
	}
}
