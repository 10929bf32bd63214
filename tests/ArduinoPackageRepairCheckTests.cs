using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using Xunit;

public class ArduinoPackageRepairCheckTests
{
	// The project-load checks find the plug-in of the project's settings as the add-in's check
	// runner does; an Arduino project's plug-in names the check of its packages and libraries.
	// (ArduinoPackageRepairCheck.Resolve itself starts with the build-tools lookup, whose prompt
	// branch needs WPF, which Mono lacks.)
	[Fact]
	public void AnArduinoProjectIsCheckedForMissingPackagesAndLibrariesOnLoad()
	{
		var settings = new VisualGDBProjectSettings2 { Project = new ArduinoProjectSubsystemSettings(), Build = new ArduinoBuildSubsystemSettings() };
		var plugin = ConfigurationLocator.Locate<ISettingsResolver>(settings.Project, false);
		Assert.NotNull(plugin);
		Assert.Contains(plugin.ResolveSettings(settings), r => r is ArduinoPackageRepairCheck);
	}
}
