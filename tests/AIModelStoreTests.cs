/*
 * Runs the engine's model store end to end against a local language-model server. A chat profile
 * is registered as a provider, an endpoint points at the server, and a model keyed by endpoint ID
 * and model name is added by hand. A completion run through the store's chat session must go to
 * the profile's chat path and fail with the server's no-model message. Statistics updated on the
 * model's setup must then still be there in a second engine built over the same data folder.
 */
using System;
using System.IO;
using System.Linq;
using CommonAIClients;
using ObroVex.Engine;
using ObroVex.Interfaces;
using Xunit;

public class AIModelStoreTests
{
	[Fact]
	public void ConfiguredModelRunsOnItsEndpointsServiceAndKeepsItsUsage()
	{
		// Each run gets its own temporary folder, so the persisted store never mixes with another
		// run's data; the finally block deletes it.
		var dataDir = Path.Combine(Path.GetTempPath(), "ai-models-" + Guid.NewGuid().ToString("N"));
		try
		{
			using (var server = new LanguageModelServer.LanguageModelServer())
			{
				var engine = new AIEngine(dataDir, null);
				var profile = new AIServiceClientProfile
				{
					Summary = new AIServiceClientSummary { ID = "local", Name = "Local service" },
					PromptParameters = new PromptParameters { Path = "chat/completions", ModelSelector = "model", MessagesSelector = "messages", MessageRoleSelector = "role", MessageContentSelector = "content", StreamingModeOn = "stream=true" },
					ModelList = new ModelListParameters { Path = "models", ModelListSelector = "data", ModelIDSelector = "id" },
					ReplyParameters = new ReplyParameters
					{
						Selectors = new ReplySelectors { Message = "choices[0].message", MessageRole = "role", MessageContent = "content", PromptTokens = "usage.prompt_tokens", ReplyTokens = "usage.completion_tokens" },
						StreamingModeSelectors = new ReplySelectors { Message = "choices[0].delta" },
						StreamingModeLinePrefix = "data: ",
						StreamingModeEOF = "[DONE]",
					},
				};
				engine.Providers.Register(new ProfileChatProvider(profile));
				// ProviderID "local" matches the profile's summary ID, which ties this endpoint to
				// the provider registered above.
				var endpoint = new ChatCompletionClientSetup { ID = "ep1", ProviderID = "local", Parameters = new ChatCompletionServiceParameters { URL = server.URL, UseStreamingMode = true } };
				engine.ModelStore.Endpoints.Add(endpoint);
				// The server lists no models, so the model used below has to be added to the store
				// by hand.
				Assert.Empty(engine.ModelStore.ListModels(endpoint).Models);
				var key = new LanguageModelKey("ep1", "coder");
				engine.ModelStore.Models.Add(new LanguageModelSetup { Key = key, DisplayName = "Coder" });

				var model = engine.ModelStore.Get(key);
				var setup = model.Current;
				var messages = new ChatMessageBase[] { new TextChatMessage { Origin = ChatMessageOrigin.User, Text = "Hi" } };
				using (var chat = engine.ModelStore.OpenChatSession(setup))
				using (var request = engine.ChatLog.BeginRequest("Hi", new ModelRunInfo(setup), messages, null, null, null))
				{
					// The server has no model named coder, so execution throws. The request must
					// have recorded exactly one URL: the server URL joined with the profile's
					// Path.
					var error = Assert.ThrowsAny<Exception>(() => chat.CreateCompletionRun(request.RunInfo, messages, null).Execute(request));
					Assert.Contains(LanguageModelServer.LanguageModelServer.NoModelMessage, error.Message);
					Assert.Equal(server.URL + "chat/completions", request.URLs.Single());
				}

				// 10 prompt tokens plus 2 reply tokens give the 12 checked after reload. Adding
				// the setup back to the model is what makes the second engine see the change.
				setup.Statistics.Update(new ModelRunSummary { PromptTokens = 10, ResponseTokens = 2 }, default(DateTime));
				model.Add(setup);

				var reloaded = new AIEngine(dataDir, null).ModelStore.Get(key).Current;
				Assert.Equal("Coder", reloaded.DisplayName);
				Assert.Equal(1, reloaded.Statistics.RunCount);
				Assert.Equal(12, reloaded.Statistics.PromptTokens + reloaded.Statistics.ResponseTokens);
				// A key whose model name was never added gives null rather than an exception.
				Assert.Null(engine.ModelStore.Get(new LanguageModelKey("ep1", "other")));
			}
		}
		finally
		{
			if (Directory.Exists(dataDir))
				Directory.Delete(dataDir, true);
		}
	}
}
