/*
 * Builds an ESP-IDF project context for target esp32 and lets the located project plugin create
 * its subsystem and its project instance. It then sends a device-configuration edit to that
 * instance as a message and checks the sdkconfig file on disk. The finally block restores the
 * previous action runner and deletes the temporary sdkconfig.
 */
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using Xunit;

/// <summary>
/// The project instance of an ESP-IDF configuration (McuCommandHandler): it applies the device
/// configuration edits that reach it.
/// </summary>
[Collection("AppHost")]
public class McuCommandHandlerTests
{
	[Fact]
	public void AnEditOfTheDeviceConfigurationIsWrittenToTheSdkconfig()
	{
		string sdkconfig = Path.GetTempFileName();
		// The option starts as a "# ... is not set" line; setting it true must replace that line
		// in place with CONFIG_ESP32_PANIC_GDBSTUB=y and keep CONFIG_FREERTOS_HZ=100 unchanged.
		File.WriteAllText(sdkconfig, "CONFIG_FREERTOS_HZ=100\n# CONFIG_ESP32_PANIC_GDBSTUB is not set\n");
		var build = new CMakeBuildSubsystemSettings { ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings { ESPIDFExtension = new CMakeBuildSubsystemSettings.ESPIDFSettings { IDFTarget = "esp32" } } };
		var settings = new VisualGDBProjectSettings2 { Project = new ESPIDFProjectSubsystemSettings(), Build = build };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var plugin = ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true);
				var subsystem = Assert.IsType<CheckoutLocator>(plugin.CreateSubsystem(context, ContextFlags.None));
				var handler = Assert.IsType<McuCommandHandler>(subsystem.CreateProjectInstance(context, null));
				// The MCU ID comes from the IDFTarget set in the build settings above.
				Assert.Equal("esp32", handler.Mcu.ExpandedMCU.ID);

				var edit = new McuMessage(new SdkConfigFile(sdkconfig));
				edit.Configuration.SetValue("ESP32_PANIC_GDBSTUB", SdkConfigFile.Value.FromBool(true));
				handler.HandleMessage(new McuCommandMessage(edit));
				Assert.Equal("CONFIG_FREERTOS_HZ=100\nCONFIG_ESP32_PANIC_GDBSTUB=y\n", File.ReadAllText(sdkconfig));
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			File.Delete(sdkconfig);
		}
	}
}
