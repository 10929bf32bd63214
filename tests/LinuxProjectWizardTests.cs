using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Wizard.Linux;
using Xunit;
using ZalmeZa.Commands;

public class LinuxProjectWizardTests : IDisposable
{
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "linuxwiz-" + Guid.NewGuid().ToString("N"));

	public void Dispose()
	{
		if (Directory.Exists(_Dir))
			Directory.Delete(_Dir, true);
	}

	static VisualGDBProjectSettings2 SaveAndLoad(VisualGDBProjectSettings2 settings, string file)
	{
		settings.SaveAsOrThrow(file, true);
		return VisualGDBProjectSettings2.Load(file);
	}

	// The settings file of a project built on a Linux machine and debugged on another through
	// gdbserver: the Linux project subsystem loads it with both machines, the sources are uploaded
	// to the build machine, make builds the Debug configuration and the program is deployed.
	[Fact]
	public void ARemoteBuildWithGdbserverMakesSettingsTheLinuxSubsystemLoads()
	{
		Directory.CreateDirectory(_Dir);
		var state = new LinuxWizardState
		{
			BuildHost = new RemoteHostSettings { HostName = "builder", UserName = "dev" },
			DeploymentHost = new RemoteHostSettings { HostName = "board", UserName = "root" },
			DeploymentDirectory = "/opt/app",
		};

		var loaded = SaveAndLoad(state.GenerateProjectSettings(true), Path.Combine(_Dir, "app-Debug.vgdbsettings"));

		var linux = Assert.IsType<LinuxProjectSubsystemSettings>(loaded.Project);
		Assert.IsType<LinuxProjectSubsystemFactory>(ConfigurationLocator.Locate<IProjectSubsystem>(linux, true));
		using (var context = new PathSegments(loaded, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
		{
			var subsystem = Assert.IsType<LinuxProjectSubsystem>(new LinuxProjectSubsystemFactory().CreateSubsystem(context, ContextFlags.None));
			Assert.Equal("builder", subsystem.RemoteHostSettings.HostName);
			Assert.Equal("board", subsystem.SecondaryRemoteHostSettings.HostName);
		}
		Assert.Equal("builder", linux.MainSourceTransferCommand.RemoteHost.HostName);
		Assert.Equal(LinuxWizardState.DefaultRemoteSourceDirectory, linux.MainSourceTransferCommand.RemoteDirectory);
		Assert.Equal("Debug", Assert.IsType<MakeBuildSubsystemSettings>(loaded.Build).MakeConfigurationName);
		Assert.Equal("/opt/app", Assert.IsType<RemoteDebugSubsystemSettings>(loaded.Debug).DeploymentTargetPath);
	}

	// A cross-compiled project is built on Windows: no build machine and no source upload; its
	// library target names the Makefile's output.
	[Fact]
	public void ACrossCompiledProjectHasNoBuildHostAndUploadsNoSources()
	{
		var state = new LinuxWizardState { BuildOnWindows = true, ProjectType = LinuxProjectType.NewDynamicLibrary, DeploymentHost = new RemoteHostSettings { HostName = "board" } };

		var linux = (LinuxProjectSubsystemSettings)state.GenerateProjectSettings(false).Project;

		Assert.Null(linux.BuildHost);
		Assert.Null(linux.MainSourceTransferCommand);
		Assert.Equal("board", linux.DeploymentHost.HostName);
		Assert.Equal("libapp.so", state.GetTargetFileName("app"));
		Assert.Equal(VisualGDB.Backend.Subsystems.ProjectTargetType.SharedLibrary, state.MakefileTargetType);
	}

	// An existing project built on a Linux machine: its own directory is uploaded and mapped to
	// the upload directory, its own build command builds it, and a program given relative to the
	// build directory is debugged there.
	[Fact]
	public void AnImportBuiltOnLinuxUploadsItsDirectoryAndKeepsItsBuildCommand()
	{
		var state = new LinuxWizardState
		{
			ProjectType = LinuxProjectType.ImportExistingProject,
			ImportedDirectory = @"C:\work\tool",
			BuildHost = new RemoteHostSettings { HostName = "builder" },
		};
		state.SourceSettings = state.CreateUploadedSourceSettings();
		state.Import = new LinuxImportedProjectSettings { BuildCommand = new CommandLineAction { Command = "make", Arguments = "-j4" }, MainExecutable_RelativeToBuild = "out/tool", MainExecutableArgs = "--help" };

		var settings = state.GenerateProjectSettings(true);

		var linux = (LinuxProjectSubsystemSettings)settings.Project;
		Assert.Equal(@"C:\work\tool", linux.MainSourceTransferCommand.LocalDirectory);
		var mapping = Assert.Single(linux.CustomSourceDirectories.Directories);
		Assert.Equal(@"C:\work\tool", mapping.LocalDir);
		Assert.Equal(LinuxWizardState.DefaultRemoteSourceDirectory, mapping.RemoteDir);
		var make = (MakeBuildSubsystemSettings)settings.Build;
		Assert.Equal("-j4", make.MakeCommandTemplate.Arguments);
		Assert.Null(make.MakeFilePathRelativeToSourceDir);
		var launch = (VisualGDBProjectHelpers.GDBLaunchParametersNewInstance)((RemoteDebugSubsystemSettings)settings.Debug).LaunchGDBSettings;
		Assert.Equal("$(BuildDir)/out/tool", launch.DebuggedProgram);
		Assert.Equal("--help", launch.ProgramArguments);
	}
}
