/*
 * Builds a throwaway make project in a temporary folder, loads it through a project context and
 * checks the make build subsystem in both directions. It reads the output path, linker script and
 * CFLAGS from the Makefile and the debug.mak it includes, then writes include directories back
 * through the build runner's state. The static AppHost.ActionRunner is swapped for a console
 * runner while the context lives and restored afterwards. That shared static is why the class
 * joins the "AppHost" xUnit collection, whose tests do not run in parallel with each other.
 */
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

/// <summary>
/// A make project as the project context loads it: the make build subsystem that its plug-in makes
/// finds the built program from the Makefile and the configuration's flags file, and the
/// configuration's build settings write discovered include directories back to that flags file.
/// </summary>
[Collection("AppHost")]
public class MakeBuildSubsystemTests
{
    [Fact]
    public void MakeSubsystemFindsTheOutputAndRecordsDiscoveredIncludeDirectories()
    {
        // A random folder name keeps runs apart. The finally block deletes it recursively along
        // with every file the test wrote.
        string dir = Path.Combine(Path.GetTempPath(), "makebuild-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // The old runner is kept so the finally block can put it back for the other tests in the
        // collection, even when an assertion fails.
        var previousRunner = AppHost.ActionRunner;
        AppHost.ActionRunner = new AppHost.ConsoleActionRunner(null, new VisualGDBSettings());
        try
        {
            // The Makefile pulls its variables from debug.mak through include, so every value
            // asserted below is defined in the included file.
            File.WriteAllText(Path.Combine(dir, "Makefile"), "CONFIG ?= Debug\ninclude debug.mak\nTARGETNAME := app\n");
            File.WriteAllText(Path.Combine(dir, "debug.mak"), "BINARYDIR := Debug\nINCLUDE_DIRS := inc\nCFLAGS := -g\nLINKER_SCRIPT := app.ld\n");
            // The settings file sits in the same folder as the Makefile, so the relative path
            // "Makefile" points at the file just written.
            var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app-Debug.vgdbsettings"))
            {
                Project = new WindowsProjectSubsystemSettings(),
                Build = new MakeBuildSubsystemSettings { MakeFilePathRelativeToSourceDir = "Makefile", MakeConfigurationName = "Debug" },
            };
            using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
            {
                var build = context.GetSubsystem<BuildSubsystemBase>(true);
                Assert.IsType<MakeBuildSubsystem>(build);
                // BINARYDIR := Debug and TARGETNAME := app give "$(BuildDir)/Debug/app".
                Assert.Equal("$(BuildDir)/Debug/app", build.GetBuildOutputPath(context.GetSubsystem<ISubsystem>(true), context.BuildEnv, null, null));
                // LINKER_SCRIPT := app.ld gives "$(BuildDir)/app.ld". Unlike the output path, it
                // carries no BINARYDIR part.
                Assert.Equal("$(BuildDir)/app.ld", ((MakeBuildSubsystem)build).GetLinkerScriptPath(context));

                var runner = build.CreateRunner(context, null, null);
                Assert.Equal("-g", runner.GetDefaultBuildState().CFLAGS.Trim());
                object state = runner.CreateState();
                // "inc" is already in INCLUDE_DIRS. The expected list below has it once, so a
                // directory that is already present is not added a second time.
                runner.AddBuildFlagValues(new[] { "inc", "/opt/sdk/include" }, ref state);
                runner.ApplyState(null, state);
            }

            // A fresh Makefile is read from disk after the context is disposed, so the checks see
            // what ApplyState wrote to the file, not any state held in memory.
            var flags = new Makefile(Path.Combine(dir, "debug.mak"), null).ReadToolFlags();
            Assert.Equal(new[] { "inc", "/opt/sdk/include" }, flags.IncludeDirectories);
            // CFLAGS comes through the rewrite unchanged. Only the include list was touched.
            Assert.Equal("-g", flags.CFLAGS.Trim());
        }
        finally
        {
            AppHost.ActionRunner = previousRunner;
            Directory.Delete(dir, true);
        }
    }
}
