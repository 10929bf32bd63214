using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommonAIClients;
using ObroVex.Interfaces;
using Xunit;
using ZalmeZa.FileFormats;

public class AIClientTests
{
	internal static AIServiceClientProfile MakeProfile() => new AIServiceClientProfile
	{
		Summary = new AIServiceClientSummary { DefaultEndpoint = "https://ai.test/v1/" },
		PromptParameters = new PromptParameters
		{
			Path = "chat/completions",
			ModelSelector = "model",
			MessagesSelector = "messages",
			MessageRoleSelector = "role",
			MessageContentSelector = "content",
			StreamingModeOn = "stream=true",
		},
		ReplyParameters = new ReplyParameters
		{
			Selectors = new ReplySelectors { Message = "choices[0].message", MessageRole = "role", MessageContent = "content", PromptTokens = "usage.prompt_tokens", ReplyTokens = "usage.completion_tokens" },
			StreamingModeSelectors = new ReplySelectors { Message = "choices[0].delta" },
			StreamingModeLinePrefix = "data: ",
			StreamingModeEOF = "[DONE]",
		},
	};

	class CannedService : IHttpRequestContext
	{
		readonly string _Reply;
		public HttpRequest Request;
		public List<string> Chunks = new List<string>();

		public CannedService(params string[] replyLines) { _Reply = string.Join("\n", replyLines); }

		public Stream ExecuteGetRequest(HttpRequest request)
		{
			Request = request;
			return new MemoryStream(Encoding.UTF8.GetBytes(_Reply));
		}

		public void CallbackHandler(string text, int kind) => Chunks.Add(text);
		public IModelRunProgress LiveTraceManager => null;
	}

	static ModelRunOutcome Run(CannedService service, bool streaming)
	{
		using (var client = new ProfileChatClient(new HttpTransport(), new ChatCompletionServiceParameters { APIKey = "k", UseStreamingMode = streaming }, MakeProfile()))
		{
			var messages = new ChatMessageBase[] { new TextChatMessage { Origin = ChatMessageOrigin.User, Text = "Say hello" } };
			return client.CreateCompletionRun(new ModelRunInfo { ModelName = "m1" }, messages, null).Execute(service);
		}
	}

	[Fact]
	public void StreamedReplyIsJoinedFromItsChunks()
	{
		var service = new CannedService(
			"data: {\"choices\":[{\"delta\":{\"role\":\"assistant\",\"content\":\"Hel\"}}]}",
			": keep-alive",
			"data: {\"choices\":[{\"delta\":{\"content\":\"lo\"}}],\"usage\":{\"prompt_tokens\":12,\"completion_tokens\":3}}",
			"data: [DONE]");

		var outcome = Run(service, true);

		var reply = (TextChatMessage)outcome.Messages.Single();
		Assert.Equal(ChatMessageOrigin.AI, reply.Origin);
		Assert.Equal("Hello", reply.Text);
		Assert.Equal(new[] { "Hel", "lo" }, service.Chunks);
		Assert.Equal(12, outcome.Summary.PromptTokens);
		Assert.Equal(3, outcome.Summary.ResponseTokens);
		Assert.Equal("m1", outcome.Summary.ModelName);

		Assert.Equal("https://ai.test/v1/chat/completions", service.Request.URL);
		Assert.Equal("Bearer k", service.Request.Headers.Single(h => h.Name == "Authorization").Value);
		var body = (JSONObject.Dictionary)JsonReader.ParseDocument(service.Request.Body);
		Assert.Equal("m1", ((JSONObject.String)body.TryLookupByPath("model")).Value);
		Assert.Equal("Say hello", ((JSONObject.String)body.TryLookupByPath("messages[0].content")).Value);
		Assert.Equal("user", ((JSONObject.String)body.TryLookupByPath("messages[0].role")).Value);
	}

	[Fact]
	public void StreamedToolCallFragmentsMergeByIndex()
	{
		var service = new CannedService(
			"data: {\"choices\":[{\"delta\":{\"role\":\"assistant\",\"tool_calls\":[{\"index\":0,\"id\":\"c1\",\"function\":{\"name\":\"f\",\"arguments\":\"{\\\"a\\\"\"}}]}}]}",
			"data: {\"choices\":[{\"delta\":{\"tool_calls\":[{\"index\":0,\"function\":{\"arguments\":\":1}\"}}]}}]}",
			"data: [DONE]");

		var reply = (TextChatMessage)Run(service, true).Messages.Single();

		Assert.Equal("", reply.Text);
		Assert.Equal("{\"a\":1}", ((JSONObject.String)reply.ParsedMetadata.TryLookupByPath("tool_calls[0].function.arguments")).Value);
		Assert.Equal("c1", ((JSONObject.String)reply.ParsedMetadata.TryLookupByPath("tool_calls[0].id")).Value);
	}

	[Fact]
	public void ReplyWithoutContentOrToolCallsFails()
	{
		var service = new CannedService("{\"choices\":[{\"message\":{\"role\":\"assistant\"}}]}");

		var ex = Assert.ThrowsAny<System.Exception>(() => Run(service, false));
		Assert.Contains("message content", ex.Message);
	}

	[Fact]
	public void ProfileTakesWhatItLeavesUnsetFromItsBase()
	{
		var profile = new AIServiceClientProfile { Inherit = "base", Summary = new AIServiceClientSummary { DefaultEndpoint = "https://other.test/" } };

		profile.ImportBaseProfile(MakeProfile());

		Assert.Equal("https://other.test/", profile.Summary.DefaultEndpoint);
		Assert.Equal("chat/completions", profile.PromptParameters.Path);
		Assert.Equal("[DONE]", profile.ReplyParameters.StreamingModeEOF);
		Assert.Equal("choices[0].delta", profile.ReplyParameters.StreamingModeSelectors.Message);
	}
}
