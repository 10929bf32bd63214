using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend;
using VisualGDB.Wizard.Embedded;
using VisualGDB.Wizard.Portable.CMake.GUI;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Embedded;

/// <summary>
/// What the portable embedded wizard (EmbeddedProjectWizard) collects on its pages, and how the
/// new CMake project (.vgdbcmake) is made from it: the device profile, CMakeLists.txt with a
/// BSP-based target, the main source or the sources of the chosen sample, and the project
/// settings.
/// </summary>
public class EmbeddedProjectSettings
{
	public string ProjectName;

	/// <summary>
	/// The devices that projects were made for; the device page offers them first.
	/// </summary>
	public WizardDeviceHistory Preferences;

	public EmbeddedProjectType ProjectType;

	/// <summary>
	/// The wizard imports an existing folder instead of making a new project.
	/// </summary>
	public bool ImportMode;
	public bool IsImport => ImportMode;

	/// <summary>
	/// Null: the toolchain's default standard.
	/// </summary>
	public CLanguageStandard Standard;
	public bool GenerateBin;
	public bool GenerateHex;

	/// <summary>
	/// The test framework of a unit test project; null for other projects.
	/// </summary>
	public PortableProjectTypePage.TestFrameworkOption TestFramework;
	public bool UseCPP = true;

	public EmbeddedMCUSettings MCUSettings;

	/// <summary>
	/// The device page's "the project already supports the target device" flag: set when the
	/// project folder already holds the device's startup code, so the page does not ask to add it.
	/// The portable wizard leaves it clear.
	/// </summary>
	public bool PreferredDirName;

	/// <summary>
	/// The BSP sample the project starts from; null for an empty main file.
	/// </summary>
	public EmbeddedBSPSamplePage.BSPSample Source;

	/// <summary>
	/// The values of the $$...$$ variables in the sample's files.
	/// </summary>
	public Dictionary<string, string> SampleSourceParams;

	/// <summary>
	/// The vendor's own sample, where the sample page offers one.
	/// </summary>
	public EmbeddedBSPSamplePage.BSPSample BSPSampleSource;

	/// <summary>
	/// The template the project was made from; the portable wizard makes none from a template.
	/// </summary>
	public EmbeddedUserProjectTemplate ProjectTemplate;

	public DebugMethodWithAdditionalSettings CustomDebugMethod;

	/// <summary>
	/// The files that PopulateProjectData made: the folder that holds the project's own sources,
	/// the files made there, and the extra lines of the main target's CMake statement.
	/// </summary>
	public class ProjectFileSet
	{
		public string CreatedSourceDir;
		public List<string> CreatedFiles = new List<string>();
		public List<string> AdditionalItems = new List<string>();
	}

	string SafeName => NativePath.SanitizeName(ProjectName, NativePath.SanitizeOptions.Identifier);
	bool IsLibrary => ProjectType == EmbeddedProjectType.NewStaticLibrary;
	string ProfileFileName => MCUSettings.SelectedMCU?.BSP?.BSP != null ? MCUSettings.GetEmbeddedProfileFileName() : "MCU.xml";

	/// <summary>
	/// Called when the wizard finishes: a project needs a toolchain and a device, and a unit test
	/// project with a C++-only test framework is a C++ project.
	/// </summary>
	public void Complete()
	{
		if (MCUSettings.SelectedToolchain == null)
			throw new Exception("Please select a toolchain");
		if (MCUSettings.SelectedMCU == null && MCUSettings.SmartConfiguratorResult.Translator == null)
			throw new Exception("Please select a device");
		if (TestFramework?.CPPOnly == true)
			UseCPP = true;
	}

	/// <summary>
	/// Writes the device profile and, unless the folder already has one (an import), CMakeLists.txt
	/// with the project's BSP and its main target; a new project without a sample or smart
	/// configurator also gets its main source file. An imported folder's sources are added to the
	/// project. writeBuildScript: false leaves CMakeLists.txt alone.
	/// </summary>
	public ProjectFileSet PopulateProjectData(CMakeProjectWriter projectData, string projectDir, string projectName, bool writeBuildScript)
	{
		var result = new ProjectFileSet { CreatedSourceDir = projectDir };
		var mcu = MCUSettings.SelectedMCU;
		var translator = MCUSettings.SmartConfiguratorResult.Translator;

		if (mcu?.BSP?.BSP != null)
			XmlTools.SaveObject(BspContext.CreateProfileFromConfiguredMcu(mcu, null, null, null), Path.Combine(projectDir, ProfileFileName));

		string cmakeFile = Path.Combine(projectDir, "CMakeLists.txt");
		if (IsImport)
		{
			foreach (var file in Directory.GetFiles(projectDir, "*", SearchOption.AllDirectories))
				if (CMakeProjectModel.IsSourceFile(file) || CMakeProjectModel.IsHeaderFile(file))
					result.CreatedFiles.Add(file);
			if (File.Exists(cmakeFile))
				return result;
		}
		else if (translator == null && Source == null)
		{
			string mainFile = Path.Combine(projectDir, SafeName + (UseCPP ? ".cpp" : ".c"));
			File.WriteAllText(mainFile, IsLibrary ? $"int {SafeName}Function()\n{{\n\treturn 123;\n}}\n" : "int main()\n{\n\tfor (;;)\n\t{\n\t}\n}\n");
			result.CreatedFiles.Add(mainFile);
		}

		if (GenerateBin && !IsLibrary)
			result.AdditionalItems.Add("GENERATE_BIN");
		if (GenerateHex && !IsLibrary)
			result.AdditionalItems.Add("GENERATE_HEX");
		if (!IsLibrary)
			result.AdditionalItems.Add("GENERATE_MAP");
		if (TestFramework != null)
			result.AdditionalItems.Add("BUILD_UNIT_TESTS");

		if (writeBuildScript)
		{
			var writer = new StringBuilder();
			writer.AppendLine($"cmake_minimum_required(VERSION {AppHost.ActionRunner.Settings.CMake.MinimumVersion})");
			writer.AppendLine();
			writer.AppendLine($"project({SafeName} LANGUAGES C CXX ASM)");
			writer.AppendLine();
			if (translator != null)
			{
				var generated = translator.AnalyzeImportableDirectory(MCUSettings.SmartConfiguratorResult.FinalDirectory ?? projectDir);
				generated.ThrowIfNotFound();
				writer.AppendLine($"find_bsp(ID {translator.ID} SOURCE_PROJECT {NativePath.GetRelativePath2(projectDir, generated.ProjectFile, false).Replace('\\', '/')})");
			}
			else
			{
				var profile = mcu.BSP.BSP;
				writer.Append($"find_bsp(ID {profile.PackageID} VERSION {profile.PackageVersion} MCU {mcu.ExpandedMCU.ID}");
				if (TestFramework != null)
					writer.Append($" TEST_FRAMEWORK_ID {TestFramework.Definition.ID}");
				if (mcu.Configuration.Count > 0)
					writer.Append(" CONFIGURATION " + string.Join(" ", mcu.Configuration.Select(kv => kv.Key + "=" + kv.Value)));
				writer.AppendLine(")");
			}
			writer.AppendLine();
			// A new project's sources are listed by CreateAdditionalProjectElements, which the
			// wizard runs only for it; an import lists the sources found now, and a smart
			// configurator's project gets its sources from the configurator's project.
			string sources = translator != null ? null : IsImport ? string.Join(" ", result.CreatedFiles.Where(f => CMakeProjectModel.IsSourceFile(f)).Select(f => NativePath.GetRelativePath2(projectDir, f, false).Replace('\\', '/'))) : "$$TARGETSOURCES$$";
			writer.AppendLine(MainTargetStatement(result.AdditionalItems, sources));
			File.WriteAllText(cmakeFile, writer.ToString());
		}
		return result;
	}

	string MainTargetStatement(IEnumerable<string> additionalItems, string sources)
	{
		var text = new StringBuilder(IsLibrary ? $"add_bsp_based_library(NAME {SafeName}" : $"add_bsp_based_executable(NAME {SafeName}");
		if (sources != null)
			text.Append("\r\n\tSOURCES " + sources);
		foreach (var item in additionalItems)
			text.Append("\r\n\t" + item);
		text.Append(")");
		return text.ToString();
	}

	/// <summary>
	/// Copies the sample's files (all but its sample.xml) into sourceDir, expanding the $$...$$
	/// variables of its text files with SampleSourceParams; keepC: the project is a C project (or
	/// the sample asks so), else .c files become .cpp files. The copied files are added to the
	/// project.
	/// </summary>
	public void SetCodeSample(CMakeProjectWriter projectData, string projectDir, EmbeddedBSPSamplePage.BSPSample sample, bool keepC, string sourceDir)
	{
		bool renameToCpp = !keepC && sample.Sample?.DoNotUpgradeCToCpp != true;
		var variables = SampleSourceParams ?? new Dictionary<string, string>();
		foreach (var file in Directory.GetFiles(sample.Directory, "*", SearchOption.AllDirectories))
		{
			if (StringComparer.OrdinalIgnoreCase.Equals(Path.GetFileName(file), "sample.xml"))
				continue;
			string relativePath = file.Substring(sample.Directory.Length).TrimStart('\\', '/');
			if (renameToCpp && Path.GetExtension(relativePath).ToLower() == ".c")
				relativePath = Path.ChangeExtension(relativePath, ".cpp");
			string target = Path.Combine(sourceDir, relativePath);
			Directory.CreateDirectory(Path.GetDirectoryName(target));
			if (CMakeProjectModel.IsSourceFile(file) || CMakeProjectModel.IsHeaderFile(file))
			{
				string text = File.ReadAllText(file);
				foreach (var kv in variables)
					text = text.Replace("$$" + kv.Key + "$$", kv.Value);
				File.WriteAllText(target, text);
				if (CMakeProjectModel.IsSourceFile(target))
					projectData.CategorizedFolders.Sources.AddFile(target, null, false);
				else
					projectData.CategorizedFolders.Headers.AddFile(target, null, false);
			}
			else
				File.Copy(file, target, true);
		}
	}

	/// <summary>
	/// The project subsystem settings: the embedded one over the device profile that
	/// PopulateProjectData wrote into projectDir (none for a smart configurator's project, whose
	/// device comes from its own project file).
	/// </summary>
	public ProjectSubsystemSettingsBase GetGlobalActivatedProject(string projectDir)
	{
		if (MCUSettings.SelectedMCU?.BSP?.BSP == null)
			return new EmbeddedProjectSubsystemSettings();
		return new EmbeddedProjectSubsystemSettings { EmbeddedProfileFile = ProfileFileName };
	}

	/// <summary>
	/// A CMake build over ninja with the chosen toolchain, in the default build directory.
	/// </summary>
	public CMakeBuildSubsystemSettings GetBuildSettings()
	{
		return new CMakeBuildSubsystemSettings
		{
			ToolchainID = MCUSettings.SelectedToolchain.Key,
			MakeCommandTemplate = new ZalmeZa.Commands.CommandLineAction { Command = "$(ToolchainNinja)", WorkingDirectory = "$(BuildDir)" },
			CMakeCommand = new ZalmeZa.Commands.CommandLineAction { Command = "$(DRAVIDOR_CMAKE_PATH)" },
			BinaryDirectory = CMakeProject.DefaultBuildDirectory,
			CMakeMakefileType = "Ninja",
			ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings { ProjectGUID = Guid.NewGuid() },
		};
	}

	/// <summary>
	/// Lists the project's sources in the main target of CMakeLists.txt and adds the Debug and
	/// Release configurations to the saved settings; overwrite: replace a CMakeLists.txt that
	/// already lists sources.
	/// </summary>
	public void CreateAdditionalProjectElements(string projectDir, string projectName, VisualGDBProjectSettings2 settings, string projectFile, CMakeProjectWriter projectData, List<string> additionalItems, bool overwrite)
	{
		string cmakeFile = Path.Combine(projectDir, "CMakeLists.txt");
		if (File.Exists(cmakeFile))
		{
			var sources = projectData.Files.Select(f => f.ExpandedFullPath).Where(f => CMakeProjectModel.IsSourceFile(f))
				.Select(f => NativePath.GetRelativePath2(projectDir, f, false).Replace('\\', '/'));
			string text = File.ReadAllText(cmakeFile);
			if (text.Contains("$$TARGETSOURCES$$"))
				File.WriteAllText(cmakeFile, text.Replace("$$TARGETSOURCES$$", string.Join(" ", sources)));
			else if (overwrite)
				File.WriteAllText(cmakeFile, text + "\r\n" + MainTargetStatement(additionalItems, string.Join(" ", sources)) + "\r\n");
		}

		settings.Configurations = new List<VisualGDBConfiguration>
		{
			new VisualGDBConfiguration { Name = "Debug", MergeableBuildSettingsExtension = new MergeableCMakeBuildSubsystemSettingsExtension { BuildTypeOverride = "DEBUG" } },
			new VisualGDBConfiguration { Name = "Release", MergeableBuildSettingsExtension = new MergeableCMakeBuildSubsystemSettingsExtension { BuildTypeOverride = "RELEASE" } },
		};
		settings.SaveAsOrThrow(projectFile, true);
	}
}
