using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// How an existing CMake project is imported: what the import wizard collects and what the
	/// CMake project provider turns into the build settings of each configuration.
	/// </summary>
	public class CMakeProjectSettings
	{
		/// <summary>
		/// CMake to run; null for the toolchain's own.
		/// </summary>
		public string CMakeExecutable;
		public string CMakeExtraArguments;
		public ModifiedEnvirionment MakeCommandTemplateEnvironment;

		/// <summary>
		/// Build directories of the debug and release configurations; null for the default.
		/// </summary>
		public string DebugBuildSettings;
		public string ReleaseBuildSettings;
		public CMakeBuildSubsystemSettings.CMakeBuildType DebugConfigurationType;
		public CMakeBuildSubsystemSettings.CMakeBuildType ReleaseConfigurationType;

		/// <summary>
		/// The target to debug; null when it is chosen later.
		/// </summary>
		public string MainCMakeTarget;
		public bool ExportCompileCommands;

		/// <summary>
		/// The CMake source directory relative to the project's main source directory ("" when
		/// they are the same).
		/// </summary>
		public string RelativeSourceDirectory;
		public bool LoadCMakePresets;

		/// <summary>
		/// No toolchain file is passed to CMake, so it finds the compilers itself.
		/// </summary>
		public bool DisableToolchainFile;

		/// <summary>
		/// A toolchain file of the project, relative to its source directory, used instead of a
		/// generated one.
		/// </summary>
		public string ExistingToolchainFile;

		/// <summary>
		/// The toolchain that the existing toolchain file stands for, when it was recognized.
		/// </summary>
		public ManagedToolchain ToolchainOverride;
	}
}
