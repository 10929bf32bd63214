using System;

namespace ObroVex.Interfaces
{
	/// <summary>
	/// A client of a chat-completion service: it lists the service's models and prepares runs of
	/// them over a conversation.
	/// </summary>
	public interface ChatSession : IDisposable
	{
		ChatModelRunner CreateCompletionRun(ModelRunInfo runInfo, ChatMessageBase[] messages, IRequestBodyCustomizer scenarioHandler);
		ModelListResult ListModels(IHttpRequestContext session);
	}
}
