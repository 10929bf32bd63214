using VisualGDB.Backend.Subsystems.Build.Make;

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// The build settings that a template made from a make project carries
	/// (MakeBuildProcess.CreateBuildSettings): the flags of its flags file, and the make settings.
	/// </summary>
	public class MakeBuildSettingsTemplate : BuildSettingsTemplate
	{
		public MakeBuildSubsystemSettings BuildSettings;
	}
}
