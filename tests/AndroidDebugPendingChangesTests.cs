using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

[Collection("AppHost")]
public class AndroidDebugPendingChangesTests
{
    /// <summary>
    /// Saving the project's properties applies what the Android debug page left pending (the switch
    /// to the gdbserver launcher started by the app) through the Android debug subsystem; the
    /// pending change is used up.
    /// </summary>
    [Fact]
    public void TheDebugPagesPendingLauncherChangeIsAppliedOnSave()
    {
        var previousRunner = AppHost.ActionRunner;
        string dir = Path.Combine(Path.GetTempPath(), "andrdbg-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
            var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new WindowsProjectSubsystemSettings(), Build = new MakeBuildSubsystemSettings(), Debug = new AndroidDebugSubsystemSettings() };
            using (var configuration = new ProjectConfiguration(settings, null, null))
            {
                configuration.Settings.Third = new AndroidDebugSubsystemPendingChanges { GdbLauncherAddPending = true };
                configuration.ApplyProjectEdit(new BuildTarget3(Path.Combine(dir, "app.vcxproj")), null, null);
                Assert.Null(configuration.Settings.Third);
            }
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(dir, true);
        }
    }
}
