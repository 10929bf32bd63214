using CommonAIClients;

namespace ObroVex.Interfaces
{
	/// <summary>
	/// A model that a service offers, as its model list describes it.
	/// </summary>
	public interface ModelDescriptor
	{
		string Identifier { get; }
		string DisplayName { get; }
		string Description { get; }
		/// <summary>
		/// The settings that can be given for a run of the model.
		/// </summary>
		ModelConfigurationEntry[] ConfigurationEntries { get; }
	}
}
