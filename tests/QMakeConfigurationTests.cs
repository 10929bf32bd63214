/*
 * Copies a QMake make configuration through QMakeConfigurationManager in a temporary project
 * directory. It checks that the copy gets its own name and build directory while the source
 * settings and file stay as they were. A console action runner replaces AppHost.ActionRunner for
 * the test and is restored afterwards. The [Collection("AppHost")] attribute keeps xUnit from
 * running tests that share that static in parallel.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

[Collection("AppHost")]
public class QMakeConfigurationTests
{
    [Fact]
    public void CopiedConfigurationBuildsIntoItsOwnDirectoryAndNeverOverwrites()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        var previousRunner = AppHost.ActionRunner;
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
        try
        {
            File.WriteAllText(Path.Combine(dir, "Debug.mak"), "BINARYDIR := Debug\nCONFIG := debug\n");
            var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new LinuxProjectSubsystemSettings() };
            using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
            {
                var qmakeSettings = new QMakeBuildSubsystemSettings { MakeConfigurationName = "Debug.mak" };
                var manager = new QMakeConfigurationManager(context, qmakeSettings, "Debug.mak");

                var copy = (QMakeBuildSubsystemSettings)manager.CopyConfiguration("Release.mak", null);

                Assert.Equal("Release.mak", copy.MakeConfigurationName);
                Assert.Equal("Debug.mak", qmakeSettings.MakeConfigurationName);
                var makefile = new Makefile(Path.Combine(dir, "Release.mak"), null);
                // The source makefile says BINARYDIR := Debug, while the copy is expected to name
                // Release.mak there and still keep CONFIG := debug.
                Assert.Equal("Release.mak", makefile.GetValue(ProjectVariableNames.BinaryDir)?.Trim());
                Assert.Contains("CONFIG := debug", File.ReadAllText(Path.Combine(dir, "Release.mak")));
                // A second copy to the same name throws IOException and does not overwrite the
                // Release.mak already written.
                Assert.Throws<IOException>(() => manager.CopyConfiguration("Release.mak", null));
            }
        }
        finally
        {
            // The runner is restored before the directory is deleted, whether or not an assertion
            // failed.
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(dir, true);
        }
    }
}
