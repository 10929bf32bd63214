/*
 * Value type that bundles a client's name, ID, default endpoint, API key URL and driver flags as
 * public fields.
 */
using System;
using ObroVex.Interfaces;

namespace CommonAIClients
{
	public struct AIServiceClientSummary
	{
		public string Name;
		public string ID;
		public string DefaultEndpoint;
		public string APIKeyURL;
		public ChatCompletionServiceDriverFlags Flags;
	}
}
