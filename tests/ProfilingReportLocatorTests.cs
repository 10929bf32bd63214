using System;
using System.IO;
using Xunit;

public class ProfilingReportLocatorTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "profreports-" + Guid.NewGuid().ToString("N"));

    public ProfilingReportLocatorTests() { Directory.CreateDirectory(_Dir); }
    public void Dispose() { Directory.Delete(_Dir, true); }

    /// <summary>
    /// The reports window's profiling entries of a project (004's ProfilingReportLocator, which
    /// 016's DebugIntegration lists): the reports in the project's ProfilingReports folder, each
    /// under its session name; a file that is no report is left out without failing the list.
    /// </summary>
    [Fact]
    public void TheProjectsProfilingReportsAreListedUnderTheirSessionNames()
    {
        var project = new BuildTarget3(Path.Combine(_Dir, "app.vcxproj"));
        var locator = new ProfilingReportLocator();
        Assert.False(locator.HasReportsForProject(project));

        string folder = Path.Combine(_Dir, "ProfilingReports");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "first run.sprofreport"), "");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

        var reports = locator.GetReportsForProject(project, out string root);
        Assert.Equal(folder, root);
        Assert.True(locator.HasReportsForProject(project));
        var report = Assert.Single(reports);
        Assert.Equal("first run", report.Title);
        Assert.Equal(Path.Combine(folder, "first run.sprofreport"), report.FullPath);
    }
}
