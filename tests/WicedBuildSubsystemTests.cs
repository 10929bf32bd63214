/*
 * Two tests set up a WICED SDK tree in a temporary folder, with one application under
 * apps/snip/scan, and point a WicedProject at it through VisualGDBProjectSettings2. Each test then
 * runs builds on the project's Debug configuration through WaitForCodeModelThenBuild. The first
 * test checks that a Clean deletes only the build directory for the configured platform. The
 * second test checks that QuickUpToDateChecker reports false before any build, true after a build
 * that succeeds, and false again after a Clean. Each test swaps the shared AppHost.ActionRunner
 * for a console runner and puts it back in finally. The AppHost collection keeps them from running
 * in parallel with other tests that change that static.
 */
using System;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.WICED;
using Xunit;

[Collection("AppHost")]
public class WicedBuildSubsystemTests
{
    /// <summary>
    /// Cleaning a configuration of a WICED project goes to the build subsystem that the WICED build
    /// settings' plug-in makes: the build directory of the application's target for the
    /// configuration's platform in the SDK is deleted, that of another platform stays.
    /// </summary>
    [Fact]
    public void CleaningAConfigurationDeletesItsTargetsBuildDirectoryInTheSdk()
    {
        // Saved before any change so that finally can restore the process-wide runner whatever the
        // test does.
        var previousRunner = AppHost.ActionRunner;
        string sdk = Path.Combine(Path.GetTempPath(), "wiced-" + Path.GetRandomFileName());
        string appDir = Path.Combine(sdk, "apps", "snip", "scan");
        Directory.CreateDirectory(appDir);
        // The directory names join the app path with a dot (snip.scan) and add the platform after
        // a dash. The second platform has no configuration in this project, so its directory must
        // survive the Clean.
        string ownBuild = Path.Combine(sdk, "build", "snip.scan-BCM943362WCD4"), otherBuild = Path.Combine(sdk, "build", "snip.scan-CY8CKIT_062");
        Directory.CreateDirectory(ownBuild);
        Directory.CreateDirectory(otherBuild);
        // A file inside makes the deletion a recursive one, not just the removal of an empty
        // folder.
        File.WriteAllText(Path.Combine(ownBuild, "scan.o"), "");
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            // The settings file lies inside the app folder, and one platform yields this project's
            // configurations.
            var settings = new VisualGDBProjectSettings2(Path.Combine(appDir, "scan.vgdbsettings"))
            {
                Project = new WICEDProjectSubsystemSettings { ProjectModeSettings = new WICEDProjectModeSettings { ProjectGUID = Guid.NewGuid() } },
                Build = new WICEDBuildSubsystemSettings { SDKDirectory = sdk },
                Configurations = WicedBuildSubsystem.CreateConfigurations("BCM943362WCD4"),
            };
            var project = new WicedProject(null, settings);
            // The configuration manager offers Debug and Release for each platform, so this takes
            // the Debug one.
            var configuration = project.GetConfigurationManager().Configurations.First(c => c.IsDebug == true);

            project.WaitForCodeModelThenBuild(ZalmeZa.Building.VirtualProjectBuildType.Clean, configuration, null, null, null);

            Assert.False(Directory.Exists(ownBuild));
            Assert.True(Directory.Exists(otherBuild));
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(sdk, true);
        }
    }

    /// <summary>
    /// The IDE's quick up-to-date check of a WICED project (WicedProject.IsUpToDate) reads the
    /// files that the build subsystem records in the target's build directory after a build that
    /// succeeds; a clean drops them.
    /// </summary>
    [Fact]
    public void ASucceededBuildLetsTheQuickUpToDateCheckPassUntilAClean()
    {
        var previousRunner = AppHost.ActionRunner;
        string sdk = Path.Combine(Path.GetTempPath(), "wiced-" + Path.GetRandomFileName());
        string appDir = Path.Combine(sdk, "apps", "snip", "scan");
        Directory.CreateDirectory(appDir);
        // The SDK Makefile has a target named like the build directory whose recipe only runs
        // true, so the build succeeds without compiling. scan.c gives the app a source file.
        File.WriteAllText(Path.Combine(sdk, "Makefile"), "snip.scan-BCM943362WCD4:\n\t@true\n");
        File.WriteAllText(Path.Combine(appDir, "scan.c"), "void application_start(void) {}\n");
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            var settings = new VisualGDBProjectSettings2(Path.Combine(appDir, "scan.vgdbsettings"))
            {
                Project = new WICEDProjectSubsystemSettings { ProjectModeSettings = new WICEDProjectModeSettings { ProjectGUID = Guid.NewGuid() } },
                Build = new WICEDBuildSubsystemSettings { SDKDirectory = sdk },
                Configurations = WicedBuildSubsystem.CreateConfigurations("BCM943362WCD4"),
            };
            var project = new WicedProject(null, settings);
            var configuration = project.GetConfigurationManager().Configurations.First(c => c.IsDebug == true);
            // ExplicitPlatformName selects the platform, and so the build directory, that the
            // checker inspects.
            using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging { ExplicitPlatformName = "BCM943362WCD4" }))
            {
                // No build has run yet, so no records exist and the check must fail.
                Assert.False(new WicedProject.QuickUpToDateChecker(context).IsUpToDate());

                project.WaitForCodeModelThenBuild(ZalmeZa.Building.VirtualProjectBuildType.Build, configuration, null, null, null);
                Assert.True(new WicedProject.QuickUpToDateChecker(context).IsUpToDate());

                // The Clean removes the build directory together with the files recorded by the
                // build.
                project.WaitForCodeModelThenBuild(ZalmeZa.Building.VirtualProjectBuildType.Clean, configuration, null, null, null);
                Assert.False(new WicedProject.QuickUpToDateChecker(context).IsUpToDate());
            }
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            // The recursive delete also removes any build output the make run left in the SDK
            // tree.
            Directory.Delete(sdk, true);
        }
    }
}
