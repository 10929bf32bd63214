using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// A change of the build subsystem that a property page asks for: the page exports it as its
/// pending change, and the project properties replace the configuration's build settings with the
/// converted ones (ProjectPropertiesEditModel).
/// </summary>
internal interface IBuildSubsystemConverter
{
	BuildSubsystemSettingsBase ConvertBuildSettings(ProjectConfiguration configuration, BuildTarget3 target, IMakeConfiguration makeConfiguration);
}
