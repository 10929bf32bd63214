using System;
using System.IO;
using Dravidor.ProjectSystems.BaseTypes;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// A project that the package loads itself under source control: the IDE project (016
/// ProjectNode) stores the binding that the IDE gives (SetSccLocation) in its model and registers
/// the project with source control from what the model keeps (RegisterWithSourceControl).
/// </summary>
[Collection("AppHost")]
public class CMakeSourceControlTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "cmakescc-" + Path.GetRandomFileName());
    readonly ProjectWizardComponent _PreviousRunner = AppHost.ActionRunner;

    public CMakeSourceControlTests()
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
