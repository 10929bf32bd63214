using System.IO;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.Wizard.Toolchains;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The classic embedded wizard's settings of each configuration of the new project, made from
	/// what its pages collected.
	/// </summary>
	public partial class EmbeddedWizardState
	{
		/// <summary>
		/// The settings of the Debug or Release configuration (configuration: its VS
		/// configuration; null for a project of the CMake project subsystem): an embedded project
		/// over the device profile that the wizard saved in projectDirectory, built by MSBuild (an
		/// MSBuild configuration), by the import's own commands (an import with a custom build),
		/// else by make with the Makefile of projectDirectory (the wizard's build file replaces
		/// these build settings where it has one), and debugged with the chosen debug method and
		/// the GDB commands of the advanced page.
		/// </summary>
		public VisualGDBProjectSettings2 GenerateProjectSettings(IVCConfiguration configuration, bool isDebug, string projectDirectory, string projectName)
		{
			BuildSubsystemSettingsBase build;
			if (configuration != null && !(configuration is IMakeConfiguration))
				build = new MSBuildSubsystemSettings { ProjectFile = Path.Combine(projectDirectory, projectName + ".vcxproj") };
			else if (ProjectType == EmbeddedProjectType.ImportWithCustomBuild)
				build = new MakeBuildSubsystemSettings { ToolchainID = MCUSettings.SelectedToolchain.Key, MakeCommandTemplate = ImportBuildCommand };
			else
				build = new MakeBuildSubsystemSettings { ToolchainID = MCUSettings.SelectedToolchain.Key, MakeFilePathRelativeToSourceDir = "Makefile", MakeConfigurationName = isDebug ? "Debug" : "Release" };

			var debug = SelectedDebugMethod.Export(null);
			if (debug != null && AdvancedSettings.GDBStartup != null)
				debug.AdditionalStartupCommands = AdvancedSettings.GDBStartup;

			return new VisualGDBProjectSettings2
			{
				Project = new EmbeddedProjectSubsystemSettings { EmbeddedProfileFile = MCUSettings.GetEmbeddedProfileFileName() },
				Build = build,
				Debug = debug,
			};
		}

		/// <summary>
		/// The IntelliSense settings that every Makefile configuration starts from: the include
		/// directories that the toolchain test found, mapped to this machine's paths (none before
		/// a test), and those given on the advanced page.
		/// </summary>
		internal IConfigurationContext BuildIntelliSenseSetup(string projectDirectory)
		{
			var result = new IConfigurationContext();
			var specs = MCUSettings.ToolchainTestResult?.RawSpecs;
			if (specs != null)
				result.IncludeDirs.AddRange(ToolchainDefinition.MapDetectedIncludeDirs(MCUSettings.SelectedToolchain?.ComputedToolchain?.SourceDirMapping, specs, projectDirectory, null));
			if (AdvancedSettings.ImportedIncludeDirectories != null)
				result.IncludeDirs.AddRange(AdvancedSettings.ImportedIncludeDirectories);
			return result;
		}
	}
}
