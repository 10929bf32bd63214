/*
 * Saves settings for Linux and embedded projects under the project-configuration name, loads them
 * back as the command-line paths do, and checks how the project kind decides the build-log sink's
 * options and where a message's relative file path is resolved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Builder;
using Xunit;
using ZalmeZa.Building;
using ZalmeZa.Parsing.BuildLog;

public class ProjectKindTests
{
    static string SaveSettings(string dir, ProjectSubsystemSettingsBase project)
    {
        // The name that the IDE guesses for a project's settings: <project>-<configuration>.vgdbsettings.
        string file = Path.Combine(dir, "app-Debug.vgdbsettings");
        new VisualGDBProjectSettings2 { Project = project }.SaveAsOrThrow(file, true);
        return file;
    }

    [Fact]
    public void CommandLineLogOfEmbeddedProjectResolvesMessagesInProjectFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            string file = SaveSettings(dir, new EmbeddedProjectSubsystemSettings());
            // As the /launch and /trace paths of the command-line program do it.
            var settings = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file));
            var context = BuildLogSinkFactory.CreateBuildLogSink(AdvancedBuildLogSinkRequestType.Launch, settings, null);
            // For an embedded project the Launch sink's options are Read; for a Linux one they are
            // None.
            Assert.Equal(ChannelOptions2.Read, context.Options);

            var events = new BuildLogTests.Events();
            // The relative path src/main.c in a gcc error line becomes dir/src/main.c, under the
            // settings file's folder.
            using (var parser = new BuildLogParser(null, context, null, events))
                parser.ParseAndFormatBuildLogLine("src/main.c:4:2: error: 'x' undeclared", OutputLineType.Raw, null);

            var error = events.Messages.Single();
            Assert.Equal(ParsedBuildMessageType.Error, error.Type);
            Assert.Equal(Path.Combine(dir, "src", "main.c"), error.Location.sFile);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void EmbeddedProjectCountsAsLinuxBasedButNotTheOtherWay()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        try
        {
            string vcxproj = Path.Combine(dir, "app.vcxproj");
            File.WriteAllText(vcxproj, "<Project />");
            // LaunchSettings only names the vcxproj, the expected settings file and Debug; each
            // LoadSettings reads from disk, so saving new settings changes what the next load
            // returns.
            var found = new LaunchSettings { projectPath = vcxproj, settingsFilePath = Path.Combine(dir, "app-Debug.vgdbsettings"), configuration = "Debug" };

            // Nothing has been saved yet, so loading finds no settings file and yields null.
            Assert.Null(ProjectFileHelper.LoadSettings(LaunchSettings.ToSettingsFileInfo(found)));

            SaveSettings(dir, new LinuxProjectSubsystemSettings());
            var linux = ProjectFileHelper.LoadSettings(LaunchSettings.ToSettingsFileInfo(found));
            Assert.True(ProjectKindDetector.IsLinuxBasedProject(linux));
            Assert.False(ProjectKindDetector.IsEmbeddedProject(linux));
            Assert.Equal(ChannelOptions2.None, BuildLogSinkFactory.CreateBuildLogSink(AdvancedBuildLogSinkRequestType.Launch, linux, null).Options);

            // Overwrites the same file with embedded settings: an embedded project is both
            // embedded and Linux-based, while a Linux one is only Linux-based.
            SaveSettings(dir, new EmbeddedProjectSubsystemSettings());
            var embedded = ProjectFileHelper.LoadSettings(LaunchSettings.ToSettingsFileInfo(found));
            Assert.True(ProjectKindDetector.IsEmbeddedProject(embedded));
            Assert.True(ProjectKindDetector.IsLinuxBasedProject(embedded));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
