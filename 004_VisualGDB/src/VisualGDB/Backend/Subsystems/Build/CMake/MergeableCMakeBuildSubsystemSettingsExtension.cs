namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// What a configuration or platform entry adds to a CMake build: its own CMAKE_BUILD_TYPE and
	/// extra definitions ("NAME=VALUE", one a line), passed to CMake before anything else.
	/// </summary>
	public class MergeableCMakeBuildSubsystemSettingsExtension : MergeableBuildSubsystemSettingsExtensionBase
	{
		public string BuildTypeOverride;
		public string[] AdditionalDefinitions;
	}
}
