using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Wizard.Common;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

namespace VisualGDB.Wizard.Custom
{
	/// <summary>
	/// What the custom project wizard's pages collect: the toolchain (its GDB debugs the program),
	/// the user's own build and clean commands with the directory they run in, and the program to
	/// debug with its arguments and working directory.
	/// </summary>
	class CustomWizardState : CommonWizardState
	{
		public ManagedToolchain SelectedToolchain;
		public CommandLineAction BuildCommand;
		public CommandLineAction CleanCommand;
		public string BuildDirectory;
		public string ExecutableToDebug;
		public string DebugArguments;
		public string DebugWorkingDir;

		/// <summary>
		/// The command line of a build or clean command as the IDE runs it: in the build
		/// directory, when one was given.
		/// </summary>
		public string GetCommandLine(CommandLineAction command) => command == null ? null : CommandLineAction.BuildCommandLine(command.Command, command.Arguments, BuildDirectory, null);

		/// <summary>
		/// Has the Makefile configuration run the user's commands to build, rebuild (clean, then
		/// build) and clean it.
		/// </summary>
		public void ApplyCommands(IMakeConfiguration configuration)
		{
			string build = GetCommandLine(BuildCommand), clean = GetCommandLine(CleanCommand);
			configuration.BuildCommand = build;
			configuration.CleanCommand = clean;
			configuration.RebuildCommandLine = string.IsNullOrEmpty(clean) ? build : clean + " && " + build;
		}

		/// <summary>
		/// The settings of a configuration: built by the user's commands (only the toolchain is
		/// known, the custom build subsystem's settings) and debugged here with the toolchain's
		/// GDB, on the chosen program or else the configuration's target.
		/// </summary>
		public VisualGDBProjectSettings2 GenerateProjectSettings()
		{
			return new VisualGDBProjectSettings2
			{
				Project = new WindowsProjectSubsystemSettings(),
				Build = new BasicCustomBuildSubsystemSettings { ToolchainID = SelectedToolchain?.Key ?? default(ToolchainKey) },
				Debug = new LocalDebugSubsystemSettings
				{
					LaunchGDBSettings = new GDBLaunchParametersNewInstance
					{
						DebuggedProgram = string.IsNullOrEmpty(ExecutableToDebug) ? "$(TargetPath)" : ExecutableToDebug,
						ProgramArguments = DebugArguments,
						WorkingDirectory = DebugWorkingDir,
					},
				},
			};
		}
	}
}
