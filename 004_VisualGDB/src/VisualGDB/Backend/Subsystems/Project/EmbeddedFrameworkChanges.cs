namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// The pending change of an embedded project's frameworks that the frameworks page exports
	/// (BuildEventArgs.GetPendingChangesObject): the framework IDs and their properties.
	/// </summary>
	public class EmbeddedFrameworkChanges
	{
		public ConfiguredFrameworkSet Configuration;

		/// <summary>
		/// A toolchain chosen on the pages in place of the project's own (BspContext builds the
		/// pending configuration with it); null to keep the project's.
		/// </summary>
		public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain BuildConfigurationOverride;

		/// <summary>
		/// The test framework chosen on the pages with its property values; null to keep the
		/// profile's.
		/// </summary>
		public ProjectBuildInfo BuildInfo;

		/// <summary>
		/// The values of the device's configurable properties chosen on the pages; null to keep the
		/// profile's.
		/// </summary>
		public BSPEngine.PropertyDictionary MCUConfiguration;
	}
}
