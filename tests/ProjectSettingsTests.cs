/*
 * Round-trips VisualGDBProjectSettings2 through settings files and checks that subsystem types,
 * configurations and custom shortcuts survive, that saving needs a file name, and how
 * ProjectContext4.ApplyConfiguration merges configuration entries. Each saved file gets a random
 * name in the temp folder and is deleted in finally. ApplyConfiguration takes the project settings
 * of the most specific entry matching the configuration and platform, while mergeable build
 * extensions of every matching entry are collected.
 */
using System.Collections.Generic;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

public class ProjectSettingsTests
{
    [Fact]
    public void SettingsFileKeepsSubsystemTypesAndConfigurations()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vgdbsettings");
        try
        {
            var settings = new VisualGDBProjectSettings2
            {
                Project = new AndroidProjectSubsystemSettings { AndroidProjectPath = @"$(ProjectDir)\app" },
                Build = new BuildSubsystemSettingsBase(),
                Debug = new DebugSubsystemSettingsBase(),
                ConfigurationName = "Debug",
                ProgramArgumentsSuggestions = new List<string> { "-v" },
                Configurations = new List<VisualGDBConfiguration>
                {
                    new VisualGDBConfiguration { PlatformName = "Sim", ProjectSettingsOverride = new PortableProjectSubsystemSettings() },
                },
            };
            // SaveAsOrThrow records the file as SavedFileName, and Load from that file sets it
            // again.
            settings.SaveAsOrThrow(file, true);
            Assert.Equal(file, settings.SavedFileName);

            var loaded = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file));
            Assert.Equal(file, loaded.SavedFileName);
            // The $(ProjectDir) macro is stored as written, not expanded.
            Assert.Equal(@"$(ProjectDir)\app", Assert.IsType<AndroidProjectSubsystemSettings>(loaded.Project).AndroidProjectPath);
            Assert.IsType<DebugSubsystemSettingsBase>(loaded.Debug);
            Assert.Equal("Debug", loaded.ConfigurationName);
            Assert.Equal(new[] { "-v" }, loaded.ProgramArgumentsSuggestions);
            var cfg = Assert.Single(loaded.Configurations);
            Assert.Equal("Sim", cfg.PlatformName);
            Assert.IsType<PortableProjectSubsystemSettings>(cfg.ProjectSettingsOverride);
            // An entry with only a project override reports just the project component as defined,
            // and is not fully specialized.
            Assert.Equal(ConfigurationComponents.VisualGDBProject, cfg.DefinedComponents);
            Assert.False(cfg.IsFullySpecialized);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void LinuxProjectIsStoredUnderItsSubsystemName()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vgdbsettings");
        try
        {
            var settings = new VisualGDBProjectSettings2
            {
                Project = new LinuxProjectSubsystemSettings { BuildHost = new ZalmeZa.Commands.RemoteHostSettings { HostName = "build", UserName = "dev" } },
            };
            settings.SaveAsOrThrow(file, true);
            // The file stores the Linux settings under their subsystem name, and Load turns that
            // name back into LinuxProjectSubsystemSettings.
            Assert.Contains("com.visualgdb.project.linux", File.ReadAllText(file));

            var loaded = VisualGDBProjectSettings2.Load(new ProjectSettingsFileInfo(file));
            var linux = Assert.IsType<LinuxProjectSubsystemSettings>(loaded.Project);
            Assert.Equal("build", linux.BuildHost.HostName);
            Assert.Equal("dev", linux.BuildHost.UserName);
            // No deployment host was set, so it loads as null rather than as an empty host.
            Assert.Null(linux.DeploymentHost);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void SaveWithoutFileNameThrowsAndTrySaveReportsIt()
    {
        // Settings never saved have no SavedFileName: SaveOrThrow throws InvalidOperationException
        // and TrySave returns false.
        var settings = new VisualGDBProjectSettings2();
        Assert.Throws<System.InvalidOperationException>(() => settings.SaveOrThrow());
        Assert.False(settings.TrySave());
    }

    [Fact]
    public void TheMostSpecificConfigurationEntryWins()
    {
        // Three entries, for configuration and platform, platform only, and configuration only,
        // each with a distinct AndroidProjectPath or an extension to show which one applied.
        var settings = new VisualGDBProjectSettings2
        {
            Project = new AndroidProjectSubsystemSettings { AndroidProjectPath = "base" },
            Configurations = new List<VisualGDBConfiguration>
            {
                new VisualGDBConfiguration { Name = "Release", PlatformName = "Sim", ProjectSettingsOverride = new AndroidProjectSubsystemSettings { AndroidProjectPath = "both" } },
                new VisualGDBConfiguration { PlatformName = "Sim", ProjectSettingsOverride = new AndroidProjectSubsystemSettings { AndroidProjectPath = "platform" } },
                new VisualGDBConfiguration { Name = "Release", ProjectSettingsExtension = new ProjectSubsystemSettingsExtensionBase() },
            },
        };

        // Release|Sim matches all three entries; the one with both name and platform wins for the
        // project override, and the Release-only entry adds its extension.
        var both = ProjectContext4.ApplyConfiguration(settings, "Release", "Sim");
        Assert.Equal("both", ((AndroidProjectSubsystemSettings)both.Project).AndroidProjectPath);
        Assert.NotNull(both.Project.Extension);

        // Debug|Sim matches only the platform entry, so its override applies and no extension is
        // added.
        var platformOnly = ProjectContext4.ApplyConfiguration(settings, "Debug", "Sim");
        Assert.Equal("platform", ((AndroidProjectSubsystemSettings)platformOnly.Project).AndroidProjectPath);
        Assert.Null(platformOnly.Project.Extension);

        // Debug|Win32 matches none: the base settings come back as a copy, and the original's
        // Extension stays null, so the input is not changed.
        var none = ProjectContext4.ApplyConfiguration(settings, "Debug", "Win32");
        Assert.Equal("base", ((AndroidProjectSubsystemSettings)none.Project).AndroidProjectPath);
        Assert.NotSame(settings.Project, none.Project);
        Assert.Null(settings.Project.Extension);
    }

    [Fact]
    public void MergeableBuildExtensionsOfAllMatchingEntriesAreKeptInOrder()
    {
        var forConfiguration = new MergeableBuildSubsystemSettingsExtensionBase();
        var forPlatform = new MergeableBuildSubsystemSettingsExtensionBase();
        var forBoth = new MergeableBuildSubsystemSettingsExtensionBase();
        var settings = new VisualGDBProjectSettings2
        {
            Build = new BuildSubsystemSettingsBase(),
            Configurations = new List<VisualGDBConfiguration>
            {
                new VisualGDBConfiguration { Name = "Release", PlatformName = "Sim", MergeableBuildSettingsExtension = forBoth },
                new VisualGDBConfiguration { PlatformName = "Sim", MergeableBuildSettingsExtension = forPlatform },
                new VisualGDBConfiguration { Name = "Release", MergeableBuildSettingsExtension = forConfiguration },
            },
        };

        // Release|Sim matches all three entries; the extensions come out configuration-only,
        // platform-only, then both, the reverse of the list order.
        Assert.Equal(new[] { forConfiguration, forPlatform, forBoth }, ProjectContext4.ApplyConfiguration(settings, "Release", "Sim").Build.Extensions);
        // Debug|Sim matches only the platform entry.
        Assert.Equal(new[] { forPlatform }, ProjectContext4.ApplyConfiguration(settings, "Debug", "Sim").Build.Extensions);
    }
    [Fact]
    public void CustomShortcutsKeepTheirActionKinds()
    {
        string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".vgdbsettings");
        try
        {
            // One shortcut with two kinds of action, checked after reloading for their concrete
            // types.
            var shortcut = new VisualGDBProjectHelpers.NamedCustomActionList { Name = "Deploy" };
            shortcut.List.Add(new ZalmeZa.Commands.CommandLineAction { Command = "make", Arguments = "install", SkipWhenRunningCommandList = true });
            shortcut.List.Add(new VisualGDBProjectHelpers.DelayAction { DelayTimeInMilliseconds = 500 });
            var settings = new VisualGDBProjectSettings2 { CustomShortcuts = new VisualGDB.Backend.Subsystems.Settings.CustomShortcutSettings() };
            settings.CustomShortcuts.Shortcuts.Add(shortcut);
            settings.SaveAsOrThrow(file, true);

            var loaded = VisualGDBProjectSettings2.Load(file);
            var list = Assert.Single(loaded.CustomShortcuts.Shortcuts);
            Assert.Equal("Deploy", list.GetName());
            var command = Assert.IsType<ZalmeZa.Commands.CommandLineAction>(list.List[0]);
            // CommandLine joins command and arguments with a space.
            Assert.Equal("make install", command.CommandLine);
            Assert.True(command.SkipWhenRunningCommandList);
            Assert.Equal(500, Assert.IsType<VisualGDBProjectHelpers.DelayAction>(list.List[1]).DelayTimeInMilliseconds);
            // ShowMessageAfterExecuting was never set, yet reads true after loading.
            Assert.True(loaded.CustomShortcuts.ShowMessageAfterExecuting);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
