/*
 * Loads the configured device from ESP-IDF settings carried in CMake build settings. LoadDevice
 * wraps the given settings into a project and swaps the process-wide action runner for the call.
 * It then locates the ESP-IDF project plug-in by its name and asks its CheckoutLocator subsystem
 * for the configured MCU.
 */
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using Xunit;

/// <summary>
/// The ESP-IDF project subsystem that the plug-in for ESP-IDF project settings makes: the device it
/// reads from the project's ESP-IDF settings.
/// </summary>
[Collection("AppHost")]
public class EspIdfProjectSubsystemTests
{
	static BSPEngine.LoadedBSP.ConfiguredMCU LoadDevice(CMakeBuildSubsystemSettings.ESPIDFSettings espIdf)
	{
		// The ESP-IDF settings travel inside the CMake project mode settings, not in the ESP-IDF
		// project settings object.
		var build = new CMakeBuildSubsystemSettings { ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings { ESPIDFExtension = espIdf } };
		var settings = new VisualGDBProjectSettings2 { Project = new ESPIDFProjectSubsystemSettings(), Build = build };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var plugin = ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true);
				Assert.Equal("com.visualgdb.project.external.esp-idf", plugin.Name);
				var subsystem = Assert.IsType<CheckoutLocator>(plugin.CreateSubsystem(context, ContextFlags.None));
				// The device is returned from inside using and try, so the context is disposed and
				// the runner restored before the caller sees it.
				return subsystem.LoadConfiguredMcu(context, null);
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	[Fact]
	public void TheDeviceIsTheOneTheEspIdfSettingsName()
	{
		var mcu = LoadDevice(new CMakeBuildSubsystemSettings.ESPIDFSettings { DeviceID = "ESP32-S3-WROOM-1", IDFTarget = "esp32s3" });
		Assert.Equal("ESP32-S3-WROOM-1", mcu.ExpandedMCU.ID);
		// The device must come from the BSP that CheckoutLocator names.
		Assert.Equal(CheckoutLocator.BSPID, mcu.BSP.BSP.PackageID);

		// With no DeviceID, the IDF target name itself becomes the device ID, here esp32c3.
		Assert.Equal("esp32c3", LoadDevice(new CMakeBuildSubsystemSettings.ESPIDFSettings { IDFTarget = "esp32c3" }).ExpandedMCU.ID);
		// With no ESP-IDF settings at all, no device is loaded.
		Assert.Null(LoadDevice(null));
	}
}
