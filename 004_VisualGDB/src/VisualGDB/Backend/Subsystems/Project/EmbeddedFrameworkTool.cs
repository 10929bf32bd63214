using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// The build subsystem of an embedded project as its property pages see it: the device it
	/// builds for and the frameworks the project references, which the frameworks page edits.
	/// </summary>
	interface EmbeddedFrameworkTool
	{
		LoadedBSP.LoadedMCU ConfiguredMCU { get; }

		ConfiguredFrameworkSet FrameworkSettings { get; }

		/// <summary>
		/// The values of the device's configurable properties that the configuration builds with.
		/// </summary>
		System.Collections.Generic.Dictionary<string, string> MCUConfiguration { get; }

		/// <summary>
		/// Stores the edited framework references and properties in the project's settings.
		/// </summary>
		void ApplyProjectConfigurationChanges(EmbeddedFrameworkChanges changes, object context);

		/// <summary>
		/// The configuration headers of the project's SDK that can be edited in place (a missing
		/// symbol's fix enables a value in one); null when the subsystem knows none.
		/// </summary>
		System.Collections.Generic.IEnumerable<ConfigurationFileTemplate> GetConfigurationFiles();
	}
}
