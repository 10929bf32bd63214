using VisualGDB.Backend.Subsystems.Build;

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// The build settings that a template made from a custom-build project carries
	/// (CustomProjectBuildSubsystem.CreateBuildSettings): the custom build settings (the toolchain)
	/// of the exported configuration.
	/// </summary>
	public class CustomBuildSettingsTemplate : BuildSettingsTemplate
	{
		public BasicCustomBuildSubsystemSettings OptionalCustomBuildSettings;
	}
}
