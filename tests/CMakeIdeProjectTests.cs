using System;
using System.IO;
using Dravidor.ProjectSystems.BaseTypes;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// A CMake project that the package loads itself, as the IDE project (016) reaches its model.
/// </summary>
[Collection("AppHost")]
public class CMakeIdeProjectTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "cmakeide-" + Path.GetRandomFileName());
    readonly ProjectWizardComponent _PreviousRunner = AppHost.ActionRunner;

    public CMakeIdeProjectTests()
    {
        Directory.CreateDirectory(_Dir);
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
    }

    public void Dispose()
    {
        AppHost.ActionRunner = _PreviousRunner;
        Directory.Delete(_Dir, true);
    }

    /// <summary>
    /// Start Debugging: the IDE project's configuration (016 ConfigProvider) asks its model, as a
    /// DebugLaunchProvider, whether the configuration can be launched (QueryDebugLaunch) and then
    /// to launch it (DebugLaunch). The launch itself (CMakeProject.LaunchDebugSession) shows WPF
    /// windows, which do not load here.
    /// </summary>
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

    /// <summary>
    /// Under source control: the IDE project (016 ProjectNode) stores the binding that the IDE
    /// gives (SetSccLocation) in its model and registers the project with source control from what
    /// the model keeps (RegisterWithSourceControl).
    /// </summary>
    [Fact]
    public void TheBindingThatTheIdeProjectStoresIsKeptInTheProjectFile()
    {
        string file = Path.Combine(_Dir, "app.vgdbsettings");
        var settings = new VisualGDBProjectSettings2(file) { Project = new WindowsProjectSubsystemSettings(), Build = new CMakeBuildSubsystemSettings() };
        object project = new CMakeProject(null, settings);

        var scc = project as ISourceControlledProject;
        Assert.NotNull(scc);
        scc.SetSccInformation(new SccInformation { ProjectName = "app", AuxPath = "", LocalPath = _Dir, Provider = "{11111111-2222-3333-4444-555555555555}" });
        Assert.Equal("{11111111-2222-3333-4444-555555555555}", scc.GetSccInformation().Provider);
        Assert.Contains("{11111111-2222-3333-4444-555555555555}", File.ReadAllText(file));
    }
}
