using System;
using System.IO;
using ObroVex.Interfaces;

namespace ObroVex.Engine
{
	/// <summary>
	/// The engine's configured endpoints and models, one XML file each under the store's folder
	/// (Endpoints, keyed by endpoint ID; Models, keyed by LanguageModelKey), and the chat sessions
	/// opened on them through the provider of the model's endpoint.
	/// </summary>
	public class LanguageModelStore
	{
		public readonly KeyedFileStore<string, ChatCompletionClientSetup> Endpoints;
		public readonly KeyedFileStore<LanguageModelKey, LanguageModelSetup> Models;

		readonly ChatProviderRegistry _Providers;
		readonly HttpTransport _Transport;

		public LanguageModelStore(string directory, ChatProviderRegistry providers, HttpTransport transport)
		{
			Endpoints = new KeyedFileStore<string, ChatCompletionClientSetup>(Path.Combine(directory, "Endpoints"), ".xml", e => e.ID);
			Models = new KeyedFileStore<LanguageModelKey, LanguageModelSetup>(Path.Combine(directory, "Models"), ".xml", m => m.Key);
			_Providers = providers;
			_Transport = transport;
		}

		/// <summary>
		/// The stored setup of a model, or null when no such model is configured.
		/// </summary>
		public IValueStore<LanguageModelSetup> Get(LanguageModelKey key) => Models.GetByKey(key);

		/// <summary>
		/// A client of the model's endpoint; an endpoint that is not configured, or whose provider
		/// is not registered, throws.
		/// </summary>
		public ChatSession OpenChatSession(LanguageModelSetup setup)
		{
			var endpoint = Endpoints.GetByKey(setup.Key.EndpointID)?.Current ?? throw new Exception("Unknown AI endpoint: " + setup.Key.EndpointID);
			return OpenClient(endpoint);
		}

		/// <summary>
		/// The models that an endpoint's service offers (as the model import wizard lists them).
		/// </summary>
		public ModelListResult ListModels(ChatCompletionClientSetup endpoint)
		{
			using (var client = OpenClient(endpoint))
				return client.ListModels(new TransportContext(_Transport));
		}

		ChatSession OpenClient(ChatCompletionClientSetup endpoint)
		{
			var provider = _Providers.Find(endpoint.ProviderID) ?? throw new Exception("Unknown AI service provider: " + endpoint.ProviderID);
			return provider.CreateDriver(_Transport, endpoint.Parameters);
		}

		/// <summary>
		/// A request that is no model run: it only sends over the transport.
		/// </summary>
		class TransportContext : IHttpRequestContext
		{
			readonly HttpTransport _Transport;

			public TransportContext(HttpTransport transport)
			{
				_Transport = transport;
			}

			public Stream ExecuteGetRequest(HttpRequest request) => _Transport.Send(request);

			public void CallbackHandler(string text, int kind)
			{
			}

			public IModelRunProgress LiveTraceManager => null;
		}
	}
}
