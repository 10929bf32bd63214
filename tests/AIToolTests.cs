/*
 * Tests how tool calls from a language model reach C# methods. Components registered on a
 * registrar expose methods as tools, named math_Add under Instrument("math") and plain Scale
 * without it; factories fill a request object's fields from a call's arguments. A call parsed into
 * a ComponentContext is matched by the root to a handler, and Process runs it with caller state,
 * here a log list. The context then holds the call ID and reply. The last test offers the tools to
 * a chat client and resolves the calls in its reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CommonAIClients;
using ObroVex.Engine;
using ObroVex.Interfaces;
using Xunit;
using ZalmeZa.FileFormats;

public class AIToolTests
{
	[Instrument("math")]
	public class MathTools : IComponent<List<string>>
	{
		/// <summary>
		/// The first parameter receives the state passed to Process. The others are filled by name
		/// from the JSON arguments, so a=2 and b=40 give "42".
		/// </summary>
		public string Add(List<string> log, int a, int b)
		{
			log.Add("add");
			return (a + b).ToString();
		}

		public string Fail(List<string> log)
		{
			throw new InvalidOperationException("no way");
		}
	}

	public class ScaleRequest : ContextForwarder<List<string>>
	{
		public float Factor;
		public ScaleRequest(ComponentContext c) : base(c) { }
	}

	public class ScaleTools : IComponent<List<string>>
	{
		public string Scale(List<string> log, float factor) => (factor * 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
	}

	static ComponentContext Call(string json) => new ComponentContext((JSONObject.Dictionary)JsonReader.ParseDocument(json));

	[Fact]
	public void ToolCallFromTheModelRunsTheToolMethodAndKeepsItsReply()
	{
		var host = new ToolRegistry().CreateRegistrar<List<string>>();
		host.AddComponent(new MathTools());
		// arguments is a JSON string inside the JSON call, hence the double escaping.
		var call = Call("{\"id\": \"call_1\", \"type\": \"function\", \"function\": {\"name\": \"math_Add\", \"arguments\": \"{\\\"a\\\": 2, \\\"b\\\": 40}\"}}");

		var handler = (IContextHandler<List<string>>)host.GetRoot().CreateContext(call);
		var log = new List<string>();
		handler.Process(log);

		Assert.Equal("call_1", call.CallID);
		Assert.Equal("42", call.Response);
		Assert.Equal(new[] { "add" }, log);
	}

	[Fact]
	public void UnknownToolIsNotTakenAndAFailingToolRepliesWithItsError()
	{
		var host = new ToolRegistry().CreateRegistrar<List<string>>();
		host.AddComponent(new MathTools());

		// math_Sub matches no method, so CreateContext returns null instead of a handler.
		Assert.Null(host.GetRoot().CreateContext(Call("{\"id\": \"x\", \"function\": {\"name\": \"math_Sub\", \"arguments\": \"{}\"}}")));

		var call = Call("{\"id\": \"y\", \"function\": {\"name\": \"math_Fail\"}}");
		((IContextHandler<List<string>>)host.GetRoot().CreateContext(call)).Process(new List<string>());
		// The exception thrown by Fail becomes reply text wrapped in ***, and Process itself does
		// not throw.
		Assert.StartsWith("***", call.Response);
		Assert.EndsWith("***", call.Response);
	}

	// A number sent for a float field of a factory type or a float parameter of a tool method is
	// narrowed to float, not refused by reflection.
	[Fact]
	public void NumberArgumentsFillFloatFieldsAndParameters()
	{
		var host = new ToolRegistry().CreateRegistrar<List<string>>();
		host.AddFactory(c => new ScaleRequest(c));
		host.AddComponent(new ScaleTools());

		var request = (ScaleRequest)host.GetRoot().CreateContext(Call("{\"id\": \"s\", \"function\": {\"name\": \"ScaleRequest\", \"arguments\": \"{\\\"Factor\\\": 1.5}\"}}"));
		// The JSON number 1.5 ends up in the float field Factor.
		Assert.Equal(1.5f, request.Factor);

		var call = Call("{\"id\": \"t\", \"function\": {\"name\": \"Scale\", \"arguments\": \"{\\\"factor\\\": 1.5}\"}}");
		((IContextHandler<List<string>>)host.GetRoot().CreateContext(call)).Process(new List<string>());
		// 1.5 doubled is 3, formatted with the invariant culture.
		Assert.Equal("3", call.Response);
	}

	/// <summary>
	/// Records the request it receives and answers with a fixed completion whose message holds a
	/// single tool call: math_Add with a=1 and b=2.
	/// </summary>
	class ToolCallingService : IHttpRequestContext
	{
		public HttpRequest Request;

		public Stream ExecuteGetRequest(HttpRequest request)
		{
			Request = request;
			var reply = "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"\",\"tool_calls\":[{\"id\":\"c7\",\"type\":\"function\",\"function\":{\"name\":\"math_Add\",\"arguments\":\"{\\\"a\\\": 1, \\\"b\\\": 2}\"}}]}}],\"usage\":{\"prompt_tokens\":5,\"completion_tokens\":1}}";
			return new MemoryStream(Encoding.UTF8.GetBytes(reply));
		}

		public void CallbackHandler(string text, int kind) { }
		public IModelRunProgress LiveTraceManager => null;
	}

	[Fact]
	public void ToolSetIsOfferedToTheModelAndTheCallsItMakesRunItsTools()
	{
		var host = new ToolRegistry().CreateRegistrar<List<string>>();
		host.AddComponent(new MathTools());
		var toolSet = host.GetRoot();
		var profile = new AIServiceClientProfile
		{
			Summary = new AIServiceClientSummary { DefaultEndpoint = "https://ai.test/" },
			PromptParameters = new PromptParameters { Path = "chat", ModelSelector = "model", MessagesSelector = "messages", MessageRoleSelector = "role", MessageContentSelector = "content" },
			ReplyParameters = new ReplyParameters { Selectors = new ReplySelectors { Message = "choices[0].message", MessageRole = "role", MessageContent = "content", PromptTokens = "usage.prompt_tokens", ReplyTokens = "usage.completion_tokens" } },
		};
		var service = new ToolCallingService();

		ModelRunOutcome outcome;
		using (var client = new ProfileChatClient(new HttpTransport(), new ChatCompletionServiceParameters(), profile))
			outcome = client.CreateCompletionRun(new ModelRunInfo { ModelName = "m" }, new ChatMessageBase[] { new TextChatMessage { Origin = ChatMessageOrigin.User, Text = "1+2?" } }, ToolDefinitions.FromDictionaries(toolSet.Dictionaries)).Execute(service);

		var body = (JSONObject.Dictionary)JsonReader.ParseDocument(service.Request.Body);
		// The request body must offer the registered tool as the first entry of tools.
		Assert.Equal("math_Add", ((JSONObject.String)body.TryLookupByPath("tools[0].function.name")).Value);

		// The tool calls come back in the reply message's metadata under tool_calls, and each one
		// becomes a ComponentContext.
		var calls = ((JSONObject.List)((TextChatMessage)outcome.Messages.Single()).ParsedMetadata.TryLookupValue("tool_calls")).Contents.OfType<JSONObject.Dictionary>().Select(t => new ComponentContext(t)).ToArray();
		var requests = ToolSetResolver.Resolve(toolSet, calls);
		var log = new List<string>();
		((IContextHandler<List<string>>)requests.Single()).Process(log);
		// 1+2 gives 3, and the call keeps the model's ID c7, so the reply can be matched to it.
		Assert.Equal("3", calls[0].Response);
		Assert.Equal("c7", calls[0].CallID);
		// An empty set of tool dictionaries gives null rather than an empty definition list.
		Assert.Null(ToolDefinitions.FromDictionaries(new JSONObject.Dictionary[0]));
	}
}
