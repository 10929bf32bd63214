using VisualGDB.Backend.Subsystems;

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// The build settings that a template made from an MSBuild project carries
	/// (MSBuildSubsystem.CreateBuildSettings): the kind of output, the exportable MSBuild properties
	/// that the configuration sets (by rule), and its flags.
	/// </summary>
	public class MSBuildSettingsTemplate : BuildSettingsTemplate
	{
		public ProjectTargetType ProjectType;
		public MSBuildRule[] Rules;
	}
}
