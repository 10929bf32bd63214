namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// The build settings that a project template carries, as the build subsystem of the exported
	/// configuration makes them (BuildSettingsProvider.CreateBuildSettings); each build system
	/// (make, CMake, MSBuild, custom) has its own kind.
	/// </summary>
	public abstract class BuildSettingsTemplate
	{
		public BSPEngine.ToolFlags Flags;
	}
}
