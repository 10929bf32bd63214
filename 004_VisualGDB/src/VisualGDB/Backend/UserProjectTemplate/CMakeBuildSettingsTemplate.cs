using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// The build settings that a template made from a CMake project carries
	/// (CMakeBuildSubsystem.CreateBuildSettings): the flags of the configuration, the CMake settings,
	/// and whether the project's CMake files went into the template with it.
	/// </summary>
	public class CMakeBuildSettingsTemplate : BuildSettingsTemplate
	{
		public CMakeBuildSubsystemSettings BuildSettings;
		public bool CMakeListsExported;
	}
}
