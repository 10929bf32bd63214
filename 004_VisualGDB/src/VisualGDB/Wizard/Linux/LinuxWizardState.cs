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
		/// An imported project: the directory of its sources on this computer, how a Linux build
		/// machine reaches them (uploaded, or a shared folder), and the commands that build and
		/// clean it with the program to debug.
		/// </summary>
		public string ImportedDirectory;
		public LinuxSourceDispositionSettings SourceSettings;
		public LinuxImportedProjectSettings Import;

		public bool IsImport => ProjectType == LinuxProjectType.ImportExistingProject;

		/// <summary>
		/// The sources of an imported project on this computer.
		/// </summary>
		public string LocalSourceDirectory => SourceSettings?.AlternativeSourceDirectory_Local ?? ImportedDirectory;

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
		/// How a Linux build machine reaches the sources of a project on this computer: uploaded
		/// from the project directory (or the imported directory) before each build. None for
		/// WSL, which reaches this computer's files itself.
		/// </summary>
		public LinuxSourceDispositionSettings CreateUploadedSourceSettings()
		{
			var result = new LinuxSourceDispositionSettings { AlternativeSourceDirectory_Local = ImportedDirectory };
			if (BuildOnWindows || UseLXSS || BuildHost == null)
				return result;
			result.UnexpandedRemoteSourceDirectory = DefaultRemoteSourceDirectory;
			result.SourceTransferRecord = new SourceTransferAction
			{
				RemoteHost = BuildHost,
				LocalDirectory = ImportedDirectory ?? "$(ProjectDir)",
				RemoteDirectory = DefaultRemoteSourceDirectory,
				IncludeSubdirectories = true,
				FileMasks = { "*.c", "*.cpp", "*.cc", "*.cxx", "*.h", "*.hpp", "*.mak", "Makefile" },
				TransferNewFilesOnly = true,
			};
			return result;
		}

		/// <summary>
		/// The settings of the Debug or Release configuration: a Linux project on the chosen
		/// machines, built with make (the wizard's build file replaces the build settings of a new
		/// project; an imported one keeps its own build command) and debugged on the deployment
		/// machine, or on the build machine when there is none. The sources of a new project built
		/// on a Linux machine over the network are uploaded there; those of an imported one reach
		/// it as its source settings say.
		/// </summary>
		public VisualGDBProjectSettings2 GenerateProjectSettings(bool isDebug)
		{
			var project = new LinuxProjectSubsystemSettings
			{
				BuildHost = BuildHost,
				DeploymentHost = DeploymentHost,
				SkipDeploymentTests = SkipDeploymentTests,
			};

			string localDir = "$(ProjectDir)", remoteDir = null;
			if (IsImport)
			{
				if (!BuildOnWindows && SourceSettings != null)
				{
					project.MainSourceTransferCommand = SourceSettings.SourceTransferRecord;
					project.MountInfo = SourceSettings.MountRecord;
					remoteDir = SourceSettings.UnexpandedRemoteSourceDirectory;
					localDir = SourceSettings.SourceTransferRecord?.LocalDirectory ?? SourceSettings.MountRecord?.LocalDirectory ?? LocalSourceDirectory;
				}
			}
			else
			{
				var upload = CreateUploadedSourceSettings();
				project.MainSourceTransferCommand = upload.SourceTransferRecord;
				remoteDir = upload.UnexpandedRemoteSourceDirectory;
			}
			// GDB on the Linux machine reports the sources under their path there.
			if (remoteDir != null && localDir != null)
				project.CustomSourceDirectories.Directories.Add(new SourceDirMappingEntry { LocalDir = localDir, RemoteDir = remoteDir, Source = SourceDirMappingEntry.MappingSource.User });

			var build = new MakeBuildSubsystemSettings { ToolchainID = SelectedToolchain?.Key ?? default(ToolchainKey) };
			var launch = new GDBLaunchParametersNewInstance { DebuggedProgram = "$(TargetPath)" };
			if (IsImport)
			{
				build.MakeCommandTemplate = Import.BuildCommand;
				// Without a program ('ask me later') the configuration's target stays.
				if (!string.IsNullOrEmpty(Import.MainExecutable_RelativeToBuild))
				{
					string program = Import.MainExecutable_RelativeToBuild;
					launch.DebuggedProgram = program.StartsWith("/") || program.StartsWith("$(") || System.IO.Path.IsPathRooted(program) ? program : "$(BuildDir)/" + program;
					launch.ProgramArguments = Import.MainExecutableArgs;
					launch.WorkingDirectory = Import.DebugWorkingDir_Encoded;
				}
			}
			else
			{
				build.MakeFilePathRelativeToSourceDir = "Makefile";
				build.MakeConfigurationName = isDebug ? "Debug" : "Release";
			}

			return new VisualGDBProjectSettings2
			{
				Project = project,
				Build = build,
				Debug = new RemoteDebugSubsystemSettings
				{
					DeploymentTargetPath = DeploymentHost != null ? DeploymentDirectory : null,
					LaunchGDBSettings = launch,
				},
			};
		}
	}
}
