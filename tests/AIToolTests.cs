using System;
using System.Collections.Generic;
using Xunit;
using ZalmeZa.FileFormats;

public class AIToolTests
{
	[Instrument("math")]
	public class MathTools : IComponent<List<string>>
	{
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

	static ComponentContext Call(string json) => new ComponentContext((JSONObject.Dictionary)JsonReader.ParseDocument(json));

	[Fact]
	public void ToolCallFromTheModelRunsTheToolMethodAndKeepsItsReply()
	{
		var host = new ToolRegistry().CreateRegistrar<List<string>>();
		host.AddComponent(new MathTools());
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

		Assert.Null(host.GetRoot().CreateContext(Call("{\"id\": \"x\", \"function\": {\"name\": \"math_Sub\", \"arguments\": \"{}\"}}")));

		var call = Call("{\"id\": \"y\", \"function\": {\"name\": \"math_Fail\"}}");
		((IContextHandler<List<string>>)host.GetRoot().CreateContext(call)).Process(new List<string>());
		Assert.StartsWith("***", call.Response);
		Assert.EndsWith("***", call.Response);
	}
}
