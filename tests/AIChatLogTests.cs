using System;
using System.Linq;
using CommonAIClients;
using ObroVex.Engine;
using ObroVex.Interfaces;
using Xunit;

public class AIChatLogTests
{
	[Fact]
	public void ChatLogKeepsEachRunWithItsMessagesAndHowTheServiceAnswered()
	{
		using (var server = new LanguageModelServer.LanguageModelServer())
		using (var client = new ProfileChatClient(new HttpTransport(), new ChatCompletionServiceParameters { URL = server.URL, APIKey = "k", UseStreamingMode = true }, AIClientTests.MakeProfile()))
		{
			var log = new ChatLog(new HttpTransport());
			var messages = new ChatMessageBase[] { new TextChatMessage { Origin = ChatMessageOrigin.User, Text = "Rename x to count" } };

			Exception error;
			using (var request = log.BeginRequest("Rename", new ModelRunInfo { ModelName = "m1" }, messages, null, new ObservableTextBuffer(), null))
			{
				error = Assert.ThrowsAny<Exception>(() => client.CreateCompletionRun(request.RunInfo, messages, null).Execute(request));
				request.Fail(error);
			}

			Assert.Contains(LanguageModelServer.LanguageModelServer.NoModelMessage, error.Message);

			var run = log.Requests.Single();
			Assert.Equal("Rename", run.Title);
			Assert.Equal(ChatLog.RequestState.Failed, run.State);
			Assert.Same(error, run.Error);
			Assert.Equal("Rename x to count", ((TextChatMessage)run.Messages.Single()).Text);
			Assert.Equal(new[] { server.URL + "chat/completions" }, run.URLs);
		}
	}
}
