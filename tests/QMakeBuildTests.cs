/*
 * Build tests for QMake projects that run in temporary folders. There, a shell script records its
 * arguments in qmake-args.txt and, in the first test, writes a Makefile. The tests check that
 * QMakeAdditionalArguments follow the command's own arguments and are given once per build, even
 * over two builds. They also check that the output path comes from the Makefile's TARGETNAME and
 * the configuration's BINARYDIR, and that each settings type finds its own plugin ID.
 */
using System.Collections.Generic;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Builder;
using VisualGDBExtensibility;
using Xunit;
using ZalmeZa.Commands;

/// <summary>
/// /build of a QMake project as the command-line runner does it: qmake writes the Makefile, then
/// make builds it, both in the build directory.
/// </summary>
public class QMakeBuildTests
{
    /// <summary>
    /// Collects the build log so a failed build shows it as the assertion message.
    /// </summary>
    class Sink : IFormattedBuildLogLineSink
    {
        public readonly List<string> Lines = new List<string>();
        public void OutputBuildMessage(string originalLine, string vsFriendlyLine, BuildMessage message) => Lines.Add(vsFriendlyLine);
    }

    [Fact]
    public void QMakeRunsWithItsExtraArgumentsThenMakeBuildsWhatItWrote()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qmakebuild-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // Stands in for qmake: records its arguments and writes a Makefile.
        File.WriteAllText(Path.Combine(dir, "qmake.sh"), "echo \"$@\" > qmake-args.txt\nprintf 'all:\\n\\techo built > built.txt\\n' > Makefile\n");
        // qmake runs as "sh qmake.sh app.pro" in $(BuildDir), so the script's relative output
        // files land in that folder.
        var settings = new VisualGDBProjectSettings2
        {
            ConfigurationName = "Debug",
            Build = new QMakeBuildSubsystemSettings
            {
                MakeFilePathRelativeToSourceDir = "Makefile",
                MakeConfigurationName = "Debug.pro",
                QMakeCommand = new CommandLineAction { Command = "sh", Arguments = "qmake.sh app.pro", WorkingDirectory = "$(BuildDir)" },
                QMakeAdditionalArguments = "CONFIG+=debug",
                MakeCommandTemplate = new CommandLineAction { Command = "make" },
            },
        };
        string settingsFile = Path.Combine(dir, "app-Debug.vgdbsettings");
        settings.SaveAsOrThrow(settingsFile, true);

        var sink = new Sink();
        var runner = new VisualGdbBuildRunner(0, true, sink);
        // The runner gets dir as its working directory; the files read below are expected there.
        Assert.True(runner.BuildProject(settingsFile, BuildMode.BuildOnly, new ProjectBuilder.BuildSettings { Configuration = "Debug", WorkingDirectory = dir }), string.Join("\n", sink.Lines));
        // "app.pro" from the command line, then the extra "CONFIG+=debug"; Trim drops echo's
        // newline.
        Assert.Equal("app.pro CONFIG+=debug", File.ReadAllText(Path.Combine(dir, "qmake-args.txt")).Trim());
        // make ran the Makefile's "all" rule, which writes "built".
        Assert.Equal("built", File.ReadAllText(Path.Combine(dir, "built.txt")).Trim());
    }

    [Fact]
    public void ASecondBuildGivesQMakeItsExtraArgumentsOnlyOnce()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qmaketwice-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // This script writes no Makefile; the make command is "true", so the make step succeeds
        // without one.
        File.WriteAllText(Path.Combine(dir, "qmake.sh"), "echo \"$@\" > qmake-args.txt\n");
        var build = new QMakeBuildSubsystemSettings
        {
            QMakeCommand = new CommandLineAction { Command = "sh", Arguments = "qmake.sh app.pro", WorkingDirectory = "$(BuildDir)" },
            QMakeAdditionalArguments = "CONFIG+=debug",
            MakeCommandTemplate = new CommandLineAction { Command = "true" },
        };
        var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new VisualGDB.Backend.Subsystems.Project.WindowsProjectSubsystemSettings() };
        using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            // Set by hand, since no runner supplies BuildDir here.
            context.BuildEnv.SetVariableValue("BuildDir", dir);
            var qmake = new QMakeBuildSubsystemBase(context, build, null);
            // Two full builds, each with fresh build steps that are disposed afterwards.
            for (int i = 0; i < 2; i++)
                using (var steps = qmake.CreateBuildSteps(context))
                    Assert.True(steps.Build(false, null));
        }
        // ">" rewrites the file on each run, so this is the second run's arguments:
        // "CONFIG+=debug" appears once, not doubled.
        Assert.Equal("app.pro CONFIG+=debug", File.ReadAllText(Path.Combine(dir, "qmake-args.txt")).Trim());
    }

    [Fact]
    public void OutputPathComesFromTheMakefileTargetAndTheConfigurationsBinaryDirectory()
    {
        string dir = Path.Combine(Path.GetTempPath(), "qmakeout-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // Only Debug.pro defines BINARYDIR; Release.pro is used for the error case.
        File.WriteAllText(Path.Combine(dir, "Makefile"), "TARGETNAME := app\n");
        File.WriteAllText(Path.Combine(dir, "Debug.pro"), "BINARYDIR := Debug\n");
        File.WriteAllText(Path.Combine(dir, "Release.pro"), "DEFINES += NDEBUG\n");
        var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new VisualGDB.Backend.Subsystems.Project.WindowsProjectSubsystemSettings() };
        using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            var project = new WindowsSubsystemFactory().CreateSubsystem(context, ContextFlags.None);
            var debug = new QMakeBuildSubsystemBase(context, new QMakeBuildSubsystemSettings { MakeFilePathRelativeToSourceDir = "Makefile", MakeConfigurationName = "Debug.pro" }, project);
            // $(BuildDir) is left unexpanded, followed by BINARYDIR, then TARGETNAME.
            Assert.Equal("$(BuildDir)/Debug/app", debug.GetBuildOutputPath(project, context.BuildEnv, null, null));

            var release = new QMakeBuildSubsystemBase(context, new QMakeBuildSubsystemSettings { MakeFilePathRelativeToSourceDir = "Makefile", MakeConfigurationName = "Release.pro" }, project);
            // Assert.Throws needs this exact type, not a subclass.
            var ex = Assert.Throws<System.Exception>(() => release.GetBuildOutputPath(project, context.BuildEnv, null, null));
            // The message names the configuration file by its full path.
            Assert.Equal("Missing BINARYDIR definition in " + Path.Combine(dir, "Release.pro"), ex.Message);
        }
    }

    [Fact]
    public void QMakeSettingsGetTheQMakePluginThoughTheyAreMakeSettingsToo()
    {
        // QMake settings are expected to map to the qmake plugin ID and plain make settings to the
        // make one.
        Assert.Equal("com.visualgdb.build.qmake", ConfigurationLocator.Locate<IPathResolver2>(new QMakeBuildSubsystemSettings(), true).Name);
        Assert.Equal("com.visualgdb.build.make", ConfigurationLocator.Locate<IPathResolver2>(new MakeBuildSubsystemSettings(), true).Name);
    }
}
