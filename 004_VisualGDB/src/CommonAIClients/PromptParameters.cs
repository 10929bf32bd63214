/*
 * Value type that holds a request path, selector strings for the model, the message list and each
 * message's role and content, and two strings for streaming on and off.
 */
namespace CommonAIClients
{
	public struct PromptParameters
	{
		public string Path;
		public string ModelSelector;
		public string MessagesSelector;
		public string MessageRoleSelector;
		public string MessageContentSelector;
		public string StreamingModeOn;
		public string StreamingModeOff;
	}
}
