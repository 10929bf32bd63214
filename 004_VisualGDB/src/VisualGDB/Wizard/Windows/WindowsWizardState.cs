using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB.Add_In;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Wizard.Common;
using VisualGDB.Wizard.Linux;
using VisualGDB.WPF.Wizards.Windows;
using VisualGDBProjectHelpers;
using VirtualDirRecord = GalleRio.VirtualDirRecord;
using ZalmeZa.Commands;

namespace VisualGDB.Wizard.Windows
{
	/// <summary>
	/// What the Windows (MinGW/Cygwin) wizard's pages collect: the project type and build system, the
	/// toolchain and its test result, the Python interpreter of a Python module, and for an import the
	/// sources and how they are built and debugged; GenerateProjectSettings makes the settings of a
	/// configuration from it.
	/// </summary>
	class WindowsWizardState : CommonWizardState
	{
		/// <summary>
		/// An imported project: its sources, how they appear in the project, the commands that
		/// build and clean it (a Makefile project), or its CMake settings (a CMake project).
		/// </summary>
		public class ImportSettings
		{
			public SourceImportMode SourceLinkMode;
			public string SourceDir;
			public CommandLineAction BuildCommand;
			public CommandLineAction CleanCommand;
			public string ExecutableToDebug;
			public string BuildDirectory;
			public CMakeProjectSettings CMake;
		}

		public WindowsProjectType ProjectType = WindowsProjectType.NewApp;
		public WindowsProjectTypePage.BuildSystemType BuildSubsystem = WindowsProjectTypePage.BuildSystemType.Make;
		public bool UseNinja;
		public bool GenerateCPPFiles = true;
		public bool UseCMakeProjectSubsystem;
		public CLanguageStandard CLanguageStandardFlags;

		public ManagedToolchain SelectedToolchain;
		public CompilerSpecsProvider.ToolchainTestResult ToolchainTestResult;
		public GlobalFlagsSettings ExternalBuildSettings;
		public ProgramQuickDebugSettings.PythonDebugSettings PythonSettings;

		public readonly ImportSettings Import = new ImportSettings();
		public string DebugArguments;
		public string DebugWorkingDir;

		/// <summary>
		/// The template the new project's sources come from; null makes a Makefile project without
		/// sources.
		/// </summary>
		public ProjectTemplate NewProjectTemplate;

		/// <summary>
		/// The include directories that the toolchain test found, mapped to this machine's paths.
		/// </summary>
		public List<string> MappedIncludeDirs;

		public bool IsNewProject => ProjectType != WindowsProjectType.ImportExistingProject;

		/// <summary>
		/// The IntelliSense settings that every configuration starts from: the toolchain's own
		/// include directories.
		/// </summary>
		internal IConfigurationContext IntelliSenseSetup
		{
			get
			{
				var result = new IConfigurationContext();
				if (MappedIncludeDirs != null)
					result.IncludeDirs.AddRange(MappedIncludeDirs);
				return result;
			}
		}

		VirtualDirRecord _AllSourceFiles;

		/// <summary>
		/// The source and header files of the imported directory (with its subdirectories), in
		/// its folder layout; null before a directory is chosen.
		/// </summary>
		public VirtualDirRecord AllSourceFiles
		{
			get
			{
				if (_AllSourceFiles == null && Import.SourceDir != null && Directory.Exists(Import.SourceDir))
					_AllSourceFiles = ScanSources(Import.SourceDir);
				return _AllSourceFiles;
			}
		}

		internal static VirtualDirRecord ScanSources(string directory)
		{
			var record = new VirtualDirRecord { ShortName = Path.GetFileName(directory) };
			foreach (var file in Directory.GetFiles(directory).OrderBy(f => f))
			{
				string ext = Path.GetExtension(file).ToLower();
				if (ext == ".h" || ext == ".hpp" || ext == ".hh")
					record.HeaderFiles.Add(new VirtualDirRecord.FileRecord(file));
				else if (ext == ".c" || ext == ".cpp" || ext == ".cc" || ext == ".cxx" || ext == ".s")
					record.SourceFiles.Add(new VirtualDirRecord.FileRecord(file));
			}
			foreach (var dir in Directory.GetDirectories(directory).OrderBy(d => d))
			{
				var sub = ScanSources(dir);
				if (!sub.Empty)
					record.Subdirs.Add(sub);
			}
			return record;
		}

		/// <summary>
		/// What the project builds: a Python module is a dynamic library that Python loads.
		/// </summary>
		public ProjectTargetType MakefileTargetType
		{
			get
			{
				switch (ProjectType)
				{
					case WindowsProjectType.NewStaticLibrary:
						return ProjectTargetType.StaticLibrary;
					case WindowsProjectType.NewDynamicLibrary:
					case WindowsProjectType.PythonModule:
						return ProjectTargetType.SharedLibrary;
					default:
						return ProjectTargetType.Executable;
				}
			}
		}

		/// <summary>
		/// The extension of the built file (a Python module's is .pyd).
		/// </summary>
		public string ProjectOutputExtension
		{
			get
			{
				switch (ProjectType)
				{
					case WindowsProjectType.NewStaticLibrary:
						return ".a";
					case WindowsProjectType.NewDynamicLibrary:
						return ".dll";
					case WindowsProjectType.PythonModule:
						return ".pyd";
					default:
						return ".exe";
				}
			}
		}

		/// <summary>
		/// The flags the project adds to the toolchain's: the language standard's option.
		/// </summary>
		public ToolFlags ExtraFlags
		{
			get
			{
				var flags = ToolFlags.Default;
				CLanguageStandardFlags?.Apply(ref flags);
				return flags;
			}
		}

		/// <summary>
		/// The ninja that generates and runs a CMake build when Ninja was chosen; null lets CMake use
		/// its default generator.
		/// </summary>
		public string EffectiveNinjaPath => UseNinja ? SelectedToolchain?.BSPToolchain?.GetNinjaPath() : null;

		/// <summary>
		/// The settings of the Debug or Release configuration: a Windows project built as chosen
		/// (MSBuild; the import's own build command; else make, which the wizard's build file
		/// replaces), debugged here with GDB (a Python module through its interpreter).
		/// </summary>
		public VisualGDBProjectSettings2 GenerateProjectSettings(bool isDebug, string projectDirectory, string projectName)
		{
			BuildSubsystemSettingsBase build;
			if (BuildSubsystem == WindowsProjectTypePage.BuildSystemType.MSBuild)
				build = new MSBuildSubsystemSettings { ProjectFile = Path.Combine(projectDirectory, projectName + ".vcxproj") };
			else if (!IsNewProject && Import.CMake == null)
				build = new MakeBuildSubsystemSettings { ToolchainID = SelectedToolchain?.Key ?? default(ToolchainKey), MakeCommandTemplate = Import.BuildCommand };
			else
				build = new MakeBuildSubsystemSettings { ToolchainID = SelectedToolchain?.Key ?? default(ToolchainKey), MakeFilePathRelativeToSourceDir = "Makefile", MakeConfigurationName = isDebug ? "Debug" : "Release" };

			GDBLaunchParameters launch;
			if (ProjectType == WindowsProjectType.PythonModule && PythonSettings != null)
				launch = new GDBLaunchParametersPython
				{
					DebuggedProgram = NewProjectTemplate?.MainPythonScript != null ? Path.Combine(projectDirectory, NewProjectTemplate.MainPythonScript) : null,
					ProgramArguments = DebugArguments,
					WorkingDirectory = string.IsNullOrEmpty(DebugWorkingDir) ? projectDirectory : DebugWorkingDir,
					PythonExecutable = PythonSettings.PythonExecutable,
					PythonExeOnGDBMachine = PythonSettings.PythonExeOnGDBMachine,
					PythonSymbolsOnGDBMachine = PythonSettings.PythonSymbolsOnGDBMachine,
					StepAndBreakpointSupport = PythonSettings.StepAndBreakpointSupport,
					StopAtExceptions = PythonSettings.StopAtExceptions,
					StopAtFirstPythonStatement = PythonSettings.StopAtFirstStatement,
				};
			else
				launch = new GDBLaunchParametersNewInstance
				{
					DebuggedProgram = !IsNewProject && !string.IsNullOrEmpty(Import.ExecutableToDebug) ? Import.ExecutableToDebug : "$(TargetPath)",
					ProgramArguments = DebugArguments,
					WorkingDirectory = DebugWorkingDir,
				};

			return new VisualGDBProjectSettings2
			{
				Project = new WindowsProjectSubsystemSettings(),
				Build = build,
				Debug = new LocalDebugSubsystemSettings { LaunchGDBSettings = launch },
			};
		}
	}
}
