using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Wizard.Common;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

namespace VisualGDB.Wizard.Linux
{
	/// <summary>
	/// What the Linux wizard's pages collect: the kind of project, how it is built (on a Linux
	/// machine over the network, on Windows with a cross-compiler, or in WSL) with which toolchain,
	/// and where it runs and is debugged; GenerateProjectSettings makes the settings of a
	/// configuration from it.
	/// </summary>
	class LinuxWizardState : CommonWizardState
	{
		/// <summary>
		/// Where the sources of a project built on a Linux machine are uploaded before each build
		/// ($(ProjectDirUnixStyle) is the project directory in Unix form).
		/// </summary>
		public const string DefaultRemoteSourceDirectory = "/tmp/VisualGDB/$(ProjectDirUnixStyle)";

		public LinuxProjectType ProjectType = LinuxProjectType.NewApp;

		public bool BuildOnWindows;
		public bool UseLXSS;

		/// <summary>
		/// The machine that builds the project: the Linux machine, the WSL distribution, or null
		/// when a cross-compiler builds it on Windows.
		/// </summary>
		public RemoteHostSettings BuildHost;

		/// <summary>
		/// The machine that runs and debugs the program when it is not the build machine (through
		/// gdbserver, or the target of a cross-compiled project); null runs it on the build machine.
		/// </summary>
		public RemoteHostSettings DeploymentHost;
		public string DeploymentDirectory;
		public bool SkipDeploymentTests;

		public ManagedToolchain SelectedToolchain;
		public CompilerSpecsProvider.ToolchainTestResult ToolchainTestResult;

		/// <summary>
		/// What the project builds.
		/// </summary>
		public ProjectTargetType MakefileTargetType
		{
			get
			{
				switch (ProjectType)
				{
					case LinuxProjectType.NewStaticLibrary:
						return ProjectTargetType.StaticLibrary;
					case LinuxProjectType.NewDynamicLibrary:
						return ProjectTargetType.SharedLibrary;
					default:
						return ProjectTargetType.Executable;
				}
			}
		}

		/// <summary>
		/// The name of the built file as the Makefile names it (libX.a, libX.so or X).
		/// </summary>
		public string GetTargetFileName(string projectName)
		{
			switch (ProjectType)
			{
				case LinuxProjectType.NewStaticLibrary:
					return "lib" + projectName + ".a";
				case LinuxProjectType.NewDynamicLibrary:
					return "lib" + projectName + ".so";
				default:
					return projectName;
			}
		}

		/// <summary>
		/// The settings of the Debug or Release configuration: a Linux project on the chosen
		/// machines, built with make (the wizard's build file replaces the build settings) and
		/// debugged on the deployment machine, or on the build machine when there is none. The
		/// sources of a project built on a Linux machine over the network are uploaded there.
		/// </summary>
		public VisualGDBProjectSettings2 GenerateProjectSettings(bool isDebug)
		{
			var project = new LinuxProjectSubsystemSettings
			{
				BuildHost = BuildHost,
				DeploymentHost = DeploymentHost,
				SkipDeploymentTests = SkipDeploymentTests,
			};

			if (!BuildOnWindows && !UseLXSS && BuildHost != null)
			{
				project.MainSourceTransferCommand = new SourceTransferAction
				{
					RemoteHost = BuildHost,
					LocalDirectory = "$(ProjectDir)",
					RemoteDirectory = DefaultRemoteSourceDirectory,
					IncludeSubdirectories = true,
					FileMasks = { "*.c", "*.cpp", "*.cc", "*.cxx", "*.h", "*.hpp", "*.mak", "Makefile" },
					TransferNewFilesOnly = true,
				};
			}

			return new VisualGDBProjectSettings2
			{
				Project = project,
				Build = new MakeBuildSubsystemSettings
				{
					ToolchainID = SelectedToolchain?.Key ?? default(ToolchainKey),
					MakeFilePathRelativeToSourceDir = "Makefile",
					MakeConfigurationName = isDebug ? "Debug" : "Release",
				},
				Debug = new RemoteDebugSubsystemSettings
				{
					DeploymentTargetPath = DeploymentHost != null ? DeploymentDirectory : null,
					LaunchGDBSettings = new GDBLaunchParametersNewInstance { DebuggedProgram = "$(TargetPath)" },
				},
			};
		}
	}
}
