/*
 * Value type that holds a request path and four selector strings for reading a model list and each
 * model's ID, friendly name and timestamp.
 */
namespace CommonAIClients
{
	public struct ModelListParameters
	{
		public string Path;
		public string ModelListSelector;
		public string ModelIDSelector;
		public string UserFriendlyNameSelector;
		public string ModelTimestampSelector;
	}
}
