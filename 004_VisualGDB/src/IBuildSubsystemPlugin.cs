/// <summary>
/// A build subsystem plug-in that the user can pick for a configuration made from an IDE project:
/// it makes the build settings for that configuration and describes itself to the user.
/// </summary>
internal interface IBuildSubsystemPlugin : IPathResolver2
{
	/// <summary>
	/// The build settings of the subsystem for the configuration (the makefile form of it where
	/// the project has one).
	/// </summary>
	VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase CreateSettings(ProjectConfiguration configuration, BuildTarget3 target, VisualGDB.Interfaces.Plugins.IMakeConfiguration makeConfiguration);

	string Description { get; }
}
