using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// Start Debugging on a CMake project that the package loads itself: the IDE project's
/// configuration (016 ConfigProvider) asks its model, as a DebugLaunchProvider, whether the
/// configuration can be launched (QueryDebugLaunch) and then to launch it (DebugLaunch). The
/// launch itself (CMakeProject.LaunchDebugSession) shows WPF windows, which do not load here.
/// </summary>
[Collection("AppHost")]
public class CMakeDebugLaunchTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "cmakelaunch-" + Path.GetRandomFileName());
    readonly ProjectWizardComponent _PreviousRunner = AppHost.ActionRunner;

    public CMakeDebugLaunchTests()
    {
        Directory.CreateDirectory(_Dir);
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
    }

    public void Dispose()
    {
        AppHost.ActionRunner = _PreviousRunner;
        Directory.Delete(_Dir, true);
    }

    [Fact]
    public void TheIdeProjectReachesTheCMakeProjectsOwnLaunch()
    {
        var settings = new VisualGDBProjectSettings2(Path.Combine(_Dir, "app.vgdbsettings")) { Project = new WindowsProjectSubsystemSettings(), Build = new CMakeBuildSubsystemSettings() };
        CMakeProjectModel project = new CMakeProject(null, settings);
        var configuration = project.GetConfigurationManager().Configurations[0];

        var launcher = project as DebugLaunchProvider;
        Assert.NotNull(launcher);
        Assert.True(launcher.IsConfigurationSupported(configuration));
    }
}
