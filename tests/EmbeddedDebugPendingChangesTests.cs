/*
 * Saves project properties through a project configuration and checks how a pending framework
 * change is handled. The change holds the profiler framework id and is moved into the embedded
 * profile's referenced frameworks, then cleared from the settings. The test replaces the global
 * action runner with a console one, and a finally block restores it and deletes the temporary
 * directory.
 */
using System;
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// Shares a named collection with other tests that use the global AppHost state, so xUnit does not
/// run them in parallel.
/// </summary>
[Collection("AppHost")]
public class EmbeddedDebugPendingChangesTests
{
    /// <summary>
    /// Saving the project's properties applies what the embedded debug pages left pending (the
    /// Dynamic Analysis page's reference to the profiler framework) to the project's framework set
    /// through the embedded debug subsystem; the pending change is used up.
    /// </summary>
    [Fact]
    public void TheDebugPagesPendingFrameworkChangeReachesTheProfileOnSave()
    {
        // Kept so the finally block can put the global runner back for later tests.
        var previousRunner = AppHost.ActionRunner;
        string dir = Path.Combine(Path.GetTempPath(), "embpend-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            var profile = new EmbeddedProfile { BspID = "com.example.bsp", McuID = "EXAMPLE_MCU", InPlaceMCU = new MCU { ID = "EXAMPLE_MCU" } };
            var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new EmbeddedProjectSubsystemSettings { QuickDebugProfile = profile }, Build = new MakeBuildSubsystemSettings(), Debug = new EmbeddedDebugSubsystemSettings() };
            using (var configuration = new ProjectConfiguration(settings, null, null, a: ContextFlags.ProjectLoad))
            {
                // The pending change is set just before the edit is applied, so this is the change
                // the edit has to consume.
                configuration.Settings.Third = new EmbeddedFrameworkChanges { Configuration = new ConfiguredFrameworkSet { IDs = new[] { DynamicAnalysisSettingsPageController.ProfilerFrameworkID } } };
                configuration.ApplyProjectEdit(new BuildTarget3(Path.Combine(dir, "app.vcxproj")), null, null);
                // Null shows the pending change was used up; the next assertion shows where it
                // went.
                Assert.Null(configuration.Settings.Third);
                Assert.Equal(new[] { DynamicAnalysisSettingsPageController.ProfilerFrameworkID }, profile.ReferencedFrameworks);
            }
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(dir, true);
        }
    }
}
