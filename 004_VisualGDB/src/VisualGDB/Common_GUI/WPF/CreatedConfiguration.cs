using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// A configuration that a New Windows/Linux Configuration window added to a project: the IDE's
	/// object for it and its name and platform.
	/// </summary>
	internal class CreatedConfiguration
	{
		readonly IVCConfiguration _Configuration;
		readonly ConfigurationIdentifier _Identity;

		public CreatedConfiguration(IVCConfiguration configuration, ConfigurationIdentifier identity)
		{
			_Configuration = configuration;
			_Identity = identity;
		}

		public IVCConfiguration GetConfiguration() => _Configuration;

		public ConfigurationIdentifier GetIdentity() => _Identity;
	}
}
