using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Wizard.Custom;
using VisualGDBProjectHelpers;
using Xunit;
using ZalmeZa.Commands;

public class CustomProjectWizardTests
{
	// A custom project's configuration: the custom build subsystem takes its settings (the
	// toolchain only; the user's commands build it, not the runner), the chosen program is
	// debugged with its arguments, and the user's commands run in the build directory.
	[Fact]
	public void TheStateMakesCustomBuildSettingsAndCommandsInTheBuildDirectory()
	{
		var state = new CustomWizardState
		{
			BuildCommand = new CommandLineAction { Command = "build.bat", Arguments = "all" },
			BuildDirectory = @"C:\src\app",
			ExecutableToDebug = @"C:\src\app\out\app.exe",
			DebugArguments = "-v",
		};

		var settings = state.GenerateProjectSettings();

		using (var context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
			Assert.False(new CustomBuildSubsystemPlugin().Resolve(context, null).SupportsBuild);
		var launch = Assert.IsType<GDBLaunchParametersNewInstance>(Assert.IsType<LocalDebugSubsystemSettings>(settings.Debug).LaunchGDBSettings);
		Assert.Equal(@"C:\src\app\out\app.exe", launch.DebuggedProgram);
		Assert.Equal("-v", launch.ProgramArguments);
		Assert.Equal("cd \"C:\\src\\app\" && build.bat all", state.GetCommandLine(state.BuildCommand));
		Assert.Null(state.GetCommandLine(state.CleanCommand));
	}

	// Without a chosen program the configuration's own target is debugged.
	[Fact]
	public void WithoutAProgramTheTargetIsDebugged()
	{
		var settings = new CustomWizardState().GenerateProjectSettings();
		var launch = (GDBLaunchParametersNewInstance)((LocalDebugSubsystemSettings)settings.Debug).LaunchGDBSettings;
		Assert.Equal("$(TargetPath)", launch.DebuggedProgram);
		Assert.IsType<BasicCustomBuildSubsystemSettings>(settings.Build);
	}

	// The Makefile configurations run the user's commands instead of the runner's: rebuild is
	// clean, then build; without a clean command rebuild is the build alone.
	[Fact]
	public void TheConfigurationRunsTheUsersCommands()
	{
		var set = new System.Collections.Generic.Dictionary<string, string>();
		var configuration = MemoryExplorerTests.Answering<VisualGDB.Interfaces.Plugins.IMakeConfiguration>.Make((member, args) =>
		{
			if (member.StartsWith("set_"))
				set[member.Substring(4)] = (string)args[0];
			return null;
		});
		var state = new CustomWizardState { BuildCommand = new CommandLineAction { Command = "make" }, CleanCommand = new CommandLineAction { Command = "make", Arguments = "clean" } };

		state.ApplyCommands(configuration);
		Assert.Equal("make", set["BuildCommand"]);
		Assert.Equal("make clean", set["CleanCommand"]);
		Assert.Equal("make clean && make", set["RebuildCommandLine"]);

		state.CleanCommand = null;
		state.ApplyCommands(configuration);
		Assert.Equal("make", set["RebuildCommandLine"]);
	}
}
