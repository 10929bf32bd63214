/*
 * Builds, rebuilds and cleans small make and CMake/Ninja projects through VisualGdbBuildRunner
 * using this machine's gcc, make, cmake and ninja, and checks the files left on disk and the lines
 * given to a Sink. Each test writes its project into a fresh temp folder, saves a settings file
 * there, and passes that file to the runner with the Debug configuration. One test runs the build
 * inline in the current process, and one presets a named cancel event.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Builder;
using VisualGDBExtensibility;
using Xunit;

/// <summary>
/// /build, /rebuild and /clean as the command-line runner does them (VisualGdbBuildRunner without
/// an IDE to build inline), on small projects built with this machine's gcc, make, cmake and ninja.
/// </summary>
public class ProjectBuildTests
{
    /// <summary>
    /// Keeps only the formatted form of each build message; the tests search these lines and pass
    /// them as the assertion message when a build fails.
    /// </summary>
    class Sink : IFormattedBuildLogLineSink
    {
        public readonly List<string> Lines = new List<string>();
        public void OutputBuildMessage(string originalLine, string vsFriendlyLine, BuildMessage message) => Lines.Add(vsFriendlyLine);
    }

    static string CreateDirectory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "prjbuild-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The Makefile includes the configuration's .mak lowercased by tr, so CONFIG Debug reads
    /// debug.mak, which sets BINARYDIR to Debug; the binary lands at Debug/app and clean removes
    /// that folder.
    /// </summary>
    internal static string CreateMakeProject(string dir, string source)
    {
        File.WriteAllText(Path.Combine(dir, "main.c"), source);
        File.WriteAllText(Path.Combine(dir, "debug.mak"), "BINARYDIR := Debug\nCFLAGS := -g -O0\n");
        File.WriteAllText(Path.Combine(dir, "Makefile"),
            "CONFIG ?= Debug\ninclude $(shell echo $(CONFIG) | tr A-Z a-z).mak\nTARGETNAME := app\n\n" +
            "$(BINARYDIR)/$(TARGETNAME): main.c\n\tmkdir -p $(BINARYDIR)\n\tgcc $(CFLAGS) main.c -o $@\n\n" +
            "clean:\n\trm -rf $(BINARYDIR)\n");
        // The settings point the make subsystem at the Makefile and the Debug make configuration;
        // the file name follows the project-configuration form app-Debug.vgdbsettings.
        var settings = new VisualGDBProjectSettings2
        {
            ConfigurationName = "Debug",
            Build = new MakeBuildSubsystemSettings { MakeFilePathRelativeToSourceDir = "Makefile", MakeConfigurationName = "Debug" },
        };
        string settingsFile = Path.Combine(dir, "app-Debug.vgdbsettings");
        settings.SaveAsOrThrow(settingsFile, true);
        return settingsFile;
    }

    static string CreateNinjaCMakeProject(string dir)
    {
        File.WriteAllText(Path.Combine(dir, "main.cpp"), "int main() { return 0; }\n");
        File.WriteAllText(Path.Combine(dir, "CMakeLists.txt"), "cmake_minimum_required(VERSION 3.5)\nproject(app CXX)\nadd_executable(app main.cpp)\n");
        // BinaryDirectory uses $(ConfigurationName), so with Debug the build tree is build/Debug,
        // where the tests look for app, CMakeCache.txt and build.ninja.
        var settings = new VisualGDBProjectSettings2
        {
            Build = new CMakeBuildSubsystemSettings { CMakeMakefileType = "Ninja", BinaryDirectory = "build/$(ConfigurationName)", ConfigurationType = CMakeBuildSubsystemSettings.CMakeBuildType.Debug, CMakeCommand = new ZalmeZa.Commands.CommandLineAction { Command = "cmake" } },
        };
        string settingsFile = Path.Combine(dir, "app.vgdbcmake");
        settings.SaveAsOrThrow(settingsFile, true);
        return settingsFile;
    }

    static bool Build(string settingsFile, BuildMode mode, Sink sink)
    {
        // Passes 0 and true, unlike the inline test, which passes this process's id and false; the
        // build runs from the settings file's folder.
        var runner = new VisualGdbBuildRunner(0, true, sink);
        return runner.BuildProject(settingsFile, mode, new ProjectBuilder.BuildSettings { Configuration = "Debug", WorkingDirectory = Path.GetDirectoryName(settingsFile) });
    }

    [Fact]
    public void MakeProjectIsBuiltAndCleaned()
    {
        string dir = CreateDirectory();
        string settingsFile = CreateMakeProject(dir, "int main() { return 0; }\n");
        var sink = new Sink();

        // The sink's lines become the failure message, so a failing build shows its log.
        Assert.True(Build(settingsFile, BuildMode.BuildOnly, sink), string.Join("\n", sink.Lines));
        Assert.True(File.Exists(Path.Combine(dir, "Debug", "app")));

        Assert.True(Build(settingsFile, BuildMode.CleanOnly, sink), string.Join("\n", sink.Lines));
        Assert.False(Directory.Exists(Path.Combine(dir, "Debug")));
    }

    [Fact]
    public void CompilerErrorFailsTheBuildAndIsReportedAsAMessage()
    {
        string dir = CreateDirectory();
        string settingsFile = CreateMakeProject(dir, "int main() { return undefined_name; }\n");
        var sink = new Sink();

        // undefined_name makes gcc fail; the runner must report both the compiler error and make's
        // exit code as lines.
        Assert.False(Build(settingsFile, BuildMode.BuildOnly, sink));
        Assert.Contains(sink.Lines, l => l.Contains("main.c") && l.Contains("error: ") && l.Contains("undefined_name"));
        Assert.Contains(sink.Lines, l => l.StartsWith("make exited with code"));
    }

    [Fact]
    public void CMakeProjectIsConfiguredAndBuiltWithNinja()
    {
        string dir = CreateDirectory();
        string settingsFile = CreateNinjaCMakeProject(dir);
        var sink = new Sink();

        // RebuildOnly on a project never configured must still run cmake, giving a cache with
        // CMAKE_BUILD_TYPE Debug and a build.ninja file.
        Assert.True(Build(settingsFile, BuildMode.RebuildOnly, sink), string.Join("\n", sink.Lines));
        Assert.True(File.Exists(Path.Combine(dir, "build", "Debug", "app")));
        Assert.Contains("CMAKE_BUILD_TYPE:STRING=Debug", File.ReadAllLines(Path.Combine(dir, "build", "Debug", "CMakeCache.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "build", "Debug", "build.ninja")));
    }

    /// <summary>
    /// The CMake build subsystem adds a Ninja project's configure run as a step before each build
    /// (EnvironmentService.AddBuildSteps): a new project is configured once, a configured one again.
    /// </summary>
    [Fact]
    public void NinjaCMakeProjectIsConfiguredBeforeEachBuild()
    {
        string dir = CreateDirectory();
        string settingsFile = CreateNinjaCMakeProject(dir);

        // Two builds, each with its own sink; exactly one "Build files have been written to" line
        // per build shows that configuring runs again on an already configured tree.
        foreach (var sink in new[] { new Sink(), new Sink() })
        {
            Assert.True(Build(settingsFile, BuildMode.BuildOnly, sink), string.Join("\n", sink.Lines));
            Assert.Single(sink.Lines, l => l.StartsWith("-- Build files have been written to"));
        }
        Assert.True(File.Exists(Path.Combine(dir, "build", "Debug", "app")));
    }

    [Fact]
    public void InlineBuildRunsInTheIdeProcessAndSendsTheLogBack()
    {
        string dir = CreateDirectory();
        string settingsFile = CreateMakeProject(dir, "int main() { return 0; }\n");
        var sink = new Sink();

        // While the InlineBuilder lives, a runner given this process's id and false hands the
        // build to it; the log must still reach the sink with the gcc command line and no "Inline
        // build failed".
        using (new InlineBuilder())
        {
            var runner = new VisualGdbBuildRunner(System.Diagnostics.Process.GetCurrentProcess().Id, false, sink);
            Assert.True(runner.BuildProject(settingsFile, BuildMode.BuildOnly, new ProjectBuilder.BuildSettings { Configuration = "Debug" }), string.Join("\n", sink.Lines));
        }

        Assert.True(File.Exists(Path.Combine(dir, "Debug", "app")));
        Assert.DoesNotContain(sink.Lines, l => l.StartsWith("Inline build failed"));
        Assert.Contains(sink.Lines, l => l.Contains("gcc") && l.Contains("main.c"));
    }

    [Fact]
    public void MakeCommandTemplateGetsTheProjectVariables()
    {
        string dir = CreateDirectory();
        string settingsFile = CreateMakeProject(dir, "int main() { return 0; }\n");
        // The template's $(ConfigurationName) and $(SourceDir) must be expanded:
        // TARGETNAME=app-Debug on make's command line overrides the Makefile's value, so the
        // binary is Debug/app-Debug.
        var settings = VisualGDBProjectSettings2.Load(settingsFile);
        ((MakeBuildSubsystemSettings)settings.Build).MakeCommandTemplate = new ZalmeZa.Commands.CommandLineAction { Command = "make", Arguments = "TARGETNAME=app-$(ConfigurationName)", WorkingDirectory = "$(SourceDir)" };
        settings.SaveOrThrow();
        var sink = new Sink();

        Assert.True(Build(settingsFile, BuildMode.BuildOnly, sink), string.Join("\n", sink.Lines));
        Assert.True(File.Exists(Path.Combine(dir, "Debug", "app-Debug")));
    }

    /// <summary>
    /// /cancelevent: names the event that the MSBuild task sets when the IDE cancels the build.
    /// </summary>
    [Fact]
    public void SetCancelEventStopsTheBuild()
    {
        string dir = CreateDirectory();
        string settingsFile = CreateMakeProject(dir, "int main() { return 0; }\n");
        string name = "VisualGDB_CancelEvent_" + System.Guid.NewGuid();
        // The event is created already signalled with manual reset, so the build sees cancellation
        // at once: it returns false and Debug/app is never made.
        using (var cancel = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset, name))
        {
            var runner = new VisualGdbBuildRunner(0, true, new Sink());
            Assert.False(runner.BuildProject(settingsFile, BuildMode.BuildOnly, new ProjectBuilder.BuildSettings { Configuration = "Debug", CancelEvent = name }));
        }
        Assert.False(File.Exists(Path.Combine(dir, "Debug", "app")));
    }
}
