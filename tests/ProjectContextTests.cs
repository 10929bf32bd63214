/*
 * Builds PathSegments contexts from project and debug settings and checks which hosts they pick
 * for building, running and debugging, how the IDE's target path maps to a remote path, and which
 * subsystem they make. Each context comes from settings whose file sits in a fixed temp
 * ctx-project folder with the Debug configuration, and is disposed after use.
 */
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;
using Xunit;
using ZalmeZa.Commands;

// These tests set the process-wide action runner and data folder, so they do not run side by side.
[Collection("AppHost")]
public class ProjectContextTests
{
    /// <summary>
    /// The tests never create this folder; it only serves as $(ProjectDir) and as the root of
    /// target paths.
    /// </summary>
    static readonly string ProjectDir = Path.Combine(Path.GetTempPath(), "ctx-project");

    static PathSegments CreateContext(ProjectSubsystemSettingsBase project, DebugSubsystemSettingsBase debug, string targetPath)
    {
        var settings = new VisualGDBProjectSettings2(Path.Combine(ProjectDir, "app.vgdbsettings")) { Project = project, Debug = debug, ConfigurationName = "Debug" };
        return new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, new IDELevelProjectInfoForDebugging { TargetPath = targetPath });
    }

    /// <summary>
    /// One mapping from the local $(ProjectDir) to remoteDir, so a target under ProjectDir keeps
    /// its relative path under remoteDir, e.g. build/app becomes /home/dev/app/build/app.
    /// </summary>
    static SourceDirMapping MapProjectDirTo(string remoteDir)
    {
        return new SourceDirMapping { Directories = new List<SourceDirMappingEntry> { new SourceDirMappingEntry { LocalDir = "$(ProjectDir)", RemoteDir = remoteDir } } };
    }

    [Fact]
    public void ARemoteLinuxProjectRunsTheProgramThatItsBuildHostMade()
    {
        var buildHost = new RemoteHostSettings { HostName = "builder", UserName = "dev", Transport = TransportType.SSH };
        var project = new LinuxProjectSubsystemSettings { BuildHost = buildHost, CustomSourceDirectories = MapProjectDirTo("/home/dev/app") };
        using (var context = CreateContext(project, new RemoteDebugSubsystemSettings(), Path.Combine(ProjectDir, "build", "app")))
        {
            Assert.True(context.IsRemote);
            Assert.True(context.IsRemoteSSHConnection);
            Assert.True(context.IsUnixHost);
            Assert.Equal(buildHost.HostName, context.TargetHost.HostName);
            Assert.Equal(buildHost.HostName, context.DebugHost.HostName);
            // No deployment host or deployment path is set, so the program runs where it was
            // built: main output and deployment path are both the mapped build path.
            Assert.Equal("/home/dev/app/build/app", context.MainOutput);
            Assert.Equal("/home/dev/app/build/app", context.DeploymentPath);
            Assert.Equal("app", context.ShortProjectName);
        }
    }

    [Fact]
    public void ADeploymentHostRunsTheProgramFromTheDeploymentPath()
    {
        var buildHost = new RemoteHostSettings { HostName = "builder", Transport = TransportType.SSH };
        var board = new RemoteHostSettings { HostName = "board", Transport = TransportType.SSH };
        var gdbHost = new RemoteHostSettings { HostName = "gdb-box", Transport = TransportType.SSH };
        var project = new LinuxProjectSubsystemSettings { BuildHost = buildHost, DeploymentHost = board, CustomSourceDirectories = MapProjectDirTo("/src") };
        var debug = new RemoteDebugSubsystemSettings
        {
            DeploymentTargetPath = "/opt/$(ConfigurationName)/app",
            LaunchGDBSettings = new GDBLaunchParametersNewInstance { RemoteHostOverride = gdbHost },
        };
        // Three hosts take three roles: the build host builds, the deployment host is the target,
        // and the GDB override is the debug host; DeploymentTargetPath expands
        // $(ConfigurationName) to Debug.
        using (var context = CreateContext(project, debug, Path.Combine(ProjectDir, "app")))
        {
            Assert.Equal(buildHost.HostName, context.BuildHost.HostName);
            Assert.Equal(board.HostName, context.TargetHost.HostName);
            Assert.Equal(gdbHost.HostName, context.DebugHost.HostName);
            Assert.Equal("/src/app", context.MainOutput);
            Assert.Equal("/opt/Debug/app", context.DeploymentPath);
        }
    }

    [Fact]
    public void ALocalProjectBuildsAndRunsOnThisComputer()
    {
        string target = Path.Combine(ProjectDir, "app.exe");
        using (var context = CreateContext(new WindowsProjectSubsystemSettings(), null, target))
        {
            Assert.False(context.IsRemote);
            // A Windows project has no remote build host, so there is no build host or build
            // runner and the paths stay local.
            Assert.Null(context.BuildHost);
            Assert.Null(context.BuildRunner);
            Assert.Equal(target, context.MainOutput);
            Assert.Equal(target, context.DeploymentPath);
        }
    }

    [Fact]
    public void TheProjectSubsystemIsMadeFromTheProjectSettings()
    {
        using (var context = CreateContext(new WindowsProjectSubsystemSettings(), null, null))
        {
            // true asks for a required subsystem and false for an optional one: missing build
            // settings give null, missing debug settings throw.
            Assert.IsType<WindowsProject>(context.GetSubsystem<ISubsystem>(true));
            Assert.Null(context.GetSubsystem<BuildSubsystemBase>(false));
            Assert.Throws<System.Exception>(() => context.GetSubsystem<DebugSubsystemBase>(true));
        }
    }

    [Fact]
    public void ALinuxSubsystemBuildHostIsRemoteButNotReachedOverSsh()
    {
        // Only the transport is set, with no host name, yet IsRemote holds.
        var project = new LinuxProjectSubsystemSettings { BuildHost = new RemoteHostSettings { Transport = TransportType.LinuxSubsystem } };
        using (var context = CreateContext(project, null, null))
        {
            Assert.True(context.IsRemote);
            Assert.False(context.IsRemoteSSHConnection);
        }
    }
}
