/*
 * Tests of how subsystems are made from project settings: WindowsSubsystemFactory directly, then
 * ConfigurationLocator finding the plug-in that fits a settings object, for the project and for a
 * custom build. Each test wraps VisualGDBProjectSettings2 in a PathSegments context, disposed by
 * using, and the factories and plug-ins read their settings from that context. A settings object
 * of the wrong type makes them throw a plain Exception whose message names the expected settings
 * type.
 */
using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

public class BuildSubsystemTests
{
    /// <summary>
    /// Only Project is set; the null arguments and Default kind leave the rest of the context
    /// empty.
    /// </summary>
    static PathSegments CreateContext(ProjectSubsystemSettingsBase project)
    {
        var settings = new VisualGDBProjectSettings2 { Project = project };
        return new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null);
    }

    [Fact]
    public void WindowsSubsystemIsMadeOnlyFromWindowsSettings()
    {
        var factory = new WindowsSubsystemFactory();
        // Linux settings handed to the Windows factory are rejected by their type.
        using (var context = CreateContext(new LinuxProjectSubsystemSettings()))
        {
            var ex = Assert.Throws<Exception>(() => factory.CreateSubsystem(context, ContextFlags.None));
            Assert.Equal("Invalid VisualGDB settings - expected WindowsProjectSubsystemSettings", ex.Message);
        }

        using (var context = CreateContext(new WindowsProjectSubsystemSettings()))
        {
            ISubsystem subsystem = factory.CreateSubsystem(context, ContextFlags.None);
            // A Windows project's main source directory is the project-directory macro, and it has
            // no remote hosts.
            Assert.Equal("$(ProjectDir)", subsystem.MainSourceDirectoryExpression);
            Assert.Null(subsystem.RemoteHostSettings);
            Assert.Null(subsystem.SecondaryRemoteHostSettings);
        }
    }

    [Fact]
    public void ProjectSubsystemPluginIsFoundForItsSettings()
    {
        using (var context = CreateContext(new WindowsProjectSubsystemSettings()))
        {
            // With true, Locate throws when nothing fits, as the null case below shows; with false
            // it returns null, as for Make build settings.
            var plugin = ConfigurationLocator.Locate<IProjectSubsystem>(context.Configuration.Project, true);
            Assert.Equal("com.visualgdb.project.windows", plugin.Name);
            Assert.Equal("$(ProjectDir)", plugin.CreateSubsystem(context, ContextFlags.None).MainSourceDirectoryExpression);
        }

        Assert.Null(ConfigurationLocator.Locate<IProjectSubsystem>(new VisualGDB.Backend.Subsystems.Build.Make.MakeBuildSubsystemSettings(), false));
        Assert.Throws<Exception>(() => ConfigurationLocator.Locate<IProjectSubsystem>(null, true));
    }

    [Fact]
    public void CustomBuildSettingsGetTheCustomBuildPluginWithTheirToolchain()
    {
        var build = new VisualGDB.Backend.Subsystems.Build.BasicCustomBuildSubsystemSettings { ToolchainID = new BSPEngine.ToolchainKey { ID = "com.example.gcc", Version = "1.0" } };
        var settings = new VisualGDBProjectSettings2 { Project = new WindowsProjectSubsystemSettings(), Build = build };
        using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            // Custom build settings are located through IPathResolver2, and Resolve yields a build
            // subsystem carrying the settings' toolchain key.
            var plugin = ConfigurationLocator.Locate<IPathResolver2>(context.Configuration.Build, true);
            Assert.Equal("com.visualgdb.build.custom", plugin.Name);
            var subsystem = plugin.Resolve(context, null);
            Assert.Equal("com.example.gcc", subsystem.ToolchainKey.ID);
            // With all-null arguments no output path is given.
            Assert.Null(subsystem.GetBuildOutputPath(null, null, null, null));
        }

        using (var other = CreateContext(new WindowsProjectSubsystemSettings()))
        {
            // Resolve reads the build settings from the context it is given, not from the object
            // the plug-in was found for, and this context has no custom build settings, so it
            // throws.
            var ex = Assert.Throws<Exception>(() => ConfigurationLocator.Locate<IPathResolver2>(build, true).Resolve(other, null));
            Assert.Equal("Invalid VisualGDB settings - expected BasicCustomBuildSubsystemSettings", ex.Message);
        }
    }
}
