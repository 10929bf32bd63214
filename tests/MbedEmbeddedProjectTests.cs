using System.IO;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using Xunit;

/// <summary>
/// The mbed project and build subsystems that the plug-ins for mbed settings make: the device of a
/// configuration (its mbed target, with the memories of the project's IDE-level info) on the
/// mbed OS checkout that the build subsystem opens.
/// </summary>
[Collection("AppHost")]
public class MbedEmbeddedProjectTests
{
	static BSPEngine.LoadedBSP.ConfiguredMCU LoadDevice(MbedBuildSubsystemSettings build, MbedProjectIDEInfo mbedInfo)
	{
		var settings = new VisualGDBProjectSettings2
		{
			Project = new MbedProjectSubsystemSettings(),
			Build = build,
			SavedFileName = Path.Combine(Path.GetTempPath(), "MbedProject", "MbedProject.vgdbsettings"),
			Configurations = new System.Collections.Generic.List<VisualGDBConfiguration>
			{
				new VisualGDBConfiguration { PlatformName = "NUCLEO F401RE", BuildSettingsExtension = new MbedBuildSubsystemSettingsExtension { MCUName = "NUCLEO_F401RE" } },
			},
		};
		var info = mbedInfo == null ? null : new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding { ProjectSpecificInfo = mbedInfo, ExplicitPlatformName = "NUCLEO F401RE" };
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, info))
			{
				Assert.IsType<MbedService>(context.GetSubsystem<MbedService>(true));
				return context.GetSubsystem<EmbeddedProject>(true).LoadConfiguredMcu(context, null);
			}
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
		}
	}

	[Fact]
	public void TheDeviceIsTheConfigurationsMbedTargetOnTheCheckoutItBuildsWith()
	{
		var memories = new BSPEngine.AdvancedMemoryMap();
		var mcu = LoadDevice(new MbedBuildSubsystemSettings(), new MbedProjectIDEInfo { FLASHSize = 0x80000, FLASHBase = 0x08000000, RAMSize = 0x18000, RAMBase = 0x20000000, OptionalMemoryMap = memories });
		Assert.Equal("NUCLEO_F401RE", mcu.ExpandedMCU.ID);
		Assert.Equal(0x80000, mcu.ExpandedMCU.FLASHSize);
		Assert.Equal(0x08000000u, mcu.ExpandedMCU.FLASHBase);
		Assert.Equal(0x20000000u, mcu.ExpandedMCU.RAMBase);
		Assert.Same(memories, mcu.ExpandedMCU.MemoryMap);
		Assert.Equal(MbedEmbeddedProject.BSPID, mcu.BSP.BSP.PackageID);
		Assert.Equal("mbed-os", Path.GetFileName(mcu.BSP.Directory));

		// A shared checkout (relative to the project directory) is the one the program builds with.
		mcu = LoadDevice(new MbedBuildSubsystemSettings { SharedCheckout = "../shared-mbed-os" }, new MbedProjectIDEInfo());
		Assert.Equal("shared-mbed-os", Path.GetFileName(mcu.BSP.Directory));

		Assert.Null(LoadDevice(new MbedBuildSubsystemSettings(), null));
	}
}
