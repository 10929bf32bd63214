using System;
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// The conversion of an embedded project's BSP to a stand-alone one kept with the project
/// (LicenseDataBlock.h1, EmbeddedProjectEditor.ConvertToStandaloneProject's job).
/// </summary>
[Collection("AppHost")]
public class StandaloneBspConversionTests
{
	// The BSP's files are copied into the chosen subdirectory of the project, and the profile then
	// names the in-place BSP there, keeping the device and the BSP it was made from.
	[Fact]
	public void TheBspIsCopiedIntoTheProjectAndReferencedInPlace()
	{
		string dir = Path.Combine(Path.GetTempPath(), "sbsp-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(Path.Combine(dir, "shared", "src"));
		File.WriteAllText(Path.Combine(dir, "shared", "src", "startup.c"), "void Reset_Handler(void) {}");
		var previousRunner = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
		try
		{
			var profile = new EmbeddedProfile { BspID = "com.example.bsp", BSPSubdirectory = "shared", McuID = "EXAMPLE_MCU", InPlaceMCU = new MCU { ID = "EXAMPLE_MCU" } };
			var projectSettings = new EmbeddedProjectSubsystemSettings { QuickDebugProfile = profile };
			var settings = new VisualGDBProjectSettings2 { Project = projectSettings, SavedFileName = Path.Combine(dir, "example.vgdbsettings") };
			using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			{
				var project = new BspContext(context, projectSettings, ContextFlags.ProjectLoad);
				var block = (LicenseDataBlock)project.CreateProjectInstance(context, null);
				block.h1(null, true, "BSP", null);
			}

			Assert.True(File.Exists(Path.Combine(dir, "BSP", "src", "startup.c")));
			Assert.True(File.Exists(Path.Combine(dir, "shared", "src", "startup.c")));
			Assert.Equal(BspConfigurator.DefaultBspId, profile.BspID);
			Assert.Equal("BSP", profile.BSPSubdirectory);
			Assert.Equal("EXAMPLE_MCU", profile.InPlaceMCU.ID);
			Assert.Equal("com.example.bsp", profile.OriginatingBSP);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Directory.Delete(dir, true);
		}
	}
}
