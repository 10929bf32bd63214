using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

/// <summary>
/// The checks that read only the project settings; they need no IDE, so the command-line
/// program (BuildLogSinkFactory) uses them as well.
/// </summary>
internal static partial class ProjectKindDetector
{
	public static bool IsEmbeddedProject(VisualGDBProjectSettings2 settings)
	{
		// Both the built-in and the external embedded subsystem settings count as embedded; null
		// settings yield false.
		if (!(settings?.Project is EmbeddedProjectSubsystemSettings))
			return settings?.Project is ExternalEmbeddedProjectSubsystemSettings;
		return true;
	}

	public static bool IsArduinoProject(VisualGDBProjectSettings2 settings)
	{
		return settings?.Project is ArduinoProjectSubsystemSettings;
	}

	public static bool IsEspIdfProject(VisualGDBProjectSettings2 settings)
	{
		return settings?.Project is ESPIDFProjectSubsystemSettings;
	}

	public static bool IsLinuxBasedProject(VisualGDBProjectSettings2 settings)
	{
		// Embedded projects are treated as Linux-based too, so this is true for embedded and for
		// Linux subsystem settings.
		if (!IsEmbeddedProject(settings))
			return settings?.Project is LinuxProjectSubsystemSettings;
		return true;
	}

	internal static bool HasCMakeProjectMode(VisualGDBProjectSettings2 settings)
	{
		CMakeBuildSubsystemSettings cmakeSettings = settings?.Build as CMakeBuildSubsystemSettings;
		// CMake alone is not enough: ProjectModeSettings must also be present.
		return cmakeSettings != null && cmakeSettings.ProjectModeSettings != null;
	}
}
