/*
 * The configured device of an Arduino project is loaded through its project-subsystem plug-in. It
 * must be built from the board properties given as IDE-level info, and be null when no such info
 * is given. LoadDevice swaps the static AppHost.ActionRunner for a console runner and restores it
 * in finally. The AppHost collection keeps this from running in parallel with other tests that
 * change the same static.
 */
using System.Collections.Generic;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using Xunit;

/// <summary>
/// The Arduino project subsystem that the plug-in for Arduino project settings makes: the device it
/// reads from the board properties of the project's IDE-level info.
/// </summary>
[Collection("AppHost")]
public class ArduinoProjectSubsystemTests
{
	static BSPEngine.LoadedBSP.ConfiguredMCU LoadDevice(ArduinoProjectIDEInfo arduinoInfo)
	{
		var settings = new VisualGDBProjectSettings2 { Project = new ArduinoProjectSubsystemSettings(), Build = new ArduinoBuildSubsystemSettings() };
		// A null ArduinoProjectIDEInfo leaves the context with no IDE info at all, the case
		// checked at the end of the test.
		var info = arduinoInfo == null ? null : new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding { ProjectSpecificInfo = arduinoInfo };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, info))
			{
				// The plug-in found for the project settings must name itself with the Arduino BSP
				// ID before the device is loaded through the embedded project subsystem.
				var plugin = ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true);
				Assert.Equal(ArduinoProjectSubsystem.BSPID, plugin.Name);
				return context.GetSubsystem<EmbeddedProject>(true).LoadConfiguredMcu(context, null);
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	[Fact]
	public void TheDeviceIsTheBoardsMcuOnceTheCodeModelGaveTheBoardProperties()
	{
		var mcu = LoadDevice(new ArduinoProjectIDEInfo
		{
			ArduinoVariables = BSPEngine.PropertyDictionary.MakePropertyDictionary(new Dictionary<string, string> { ["build.mcu"] = "atmega328p", ["runtime.platform.path"] = "/arduino/avr" }),
			FLASHSize = 32256,
			RAMSize = 2048,
		});
		// The MCU ID comes from build.mcu, the sizes from FLASHSize and RAMSize, and the BSP
		// directory from runtime.platform.path.
		Assert.Equal("atmega328p", mcu.ExpandedMCU.ID);
		Assert.Equal(32256, mcu.ExpandedMCU.FLASHSize);
		Assert.Equal(2048, mcu.ExpandedMCU.RAMSize);
		Assert.Equal("/arduino/avr", mcu.BSP.Directory);
		Assert.Equal(ArduinoProjectSubsystem.BSPID, mcu.BSP.BSP.PackageID);

		Assert.Null(LoadDevice(null));
	}
}
