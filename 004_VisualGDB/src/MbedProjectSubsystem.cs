/*
 * Adapts mbed projects to the VisualGDB build-system base by keeping their saved settings
 * complete, exposing their platforms as Debug/Release configurations, and turning the mbed code
 * model into IDE build data. The constructor adds a project GUID, a default platform and
 * per-configuration extensions when they are missing, then creates the configuration set and the
 * code model node. Code model queries create an MbedBuildSystem builder, find the target directory
 * under the mbed OS targets folder, and read linker arguments and compile flags to produce a
 * memory map, target macros and a test list. Nested types expand saved platforms into
 * configurations, classify mbed files, parse build progress lines and carry test-build and mbed OS
 * restore requests. The mbedProject handle is assigned only in LoadMbedSettings, and target
 * selection, target cloning and test-state lookup all read it.
 */
using BSPEngine;
using CppProjectEngine.Interfaces;
using DiscoveredHeaderDirectoryAddContext = GalleRio.CppEngine.DiscoveredHeaderDirectoryAddContext;
using AutoDiscoveredDirectory = GalleRio.CppEngine.AutoDiscoveredDirectory;
using CodeModelEntry = Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry;
using MeldeTia.Tools;
using ZalmeZa.FileFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;
using VisualGDB.WPF.Embedded;


/// <summary>
/// Project subsystem for mbed projects; the header-discovery interfaces reject adding include
/// directories, and several base hooks return fixed answers.
/// </summary>
class MbedProjectSubsystem : BuildSystemBase, IHighLevelHeaderDiscoveryTipProvider, IBuildSettingsAccesor, IProjectWithNoHeaderDiscovery
{
	/// <summary>
	/// Mbed-specific part of the saved project file; the constructor guarantees it is non-null.
	/// </summary>
	private MbedProjectSubsystemSettings projectSettings;
	/// <summary>
	/// Platform configuration set, also installed as the base configurationSource.
	/// </summary>
	private MbedPlatformConfigurations platformConfigurations;
	private bool isTestBuild;
	readonly ArduinoHeaderDiscovery headerDiscovery;
	/// <summary>
	/// Handle opened by LoadMbedSettings; stays null until that call.
	/// </summary>
	MbedService.MbedProjectHandle mbedProject;

	protected override string QueryingStatusText => "Querying mbed code model...";

	public MbedProjectSubsystem(ExternalProjectImages accessor, VisualGDBProjectSettings2 savedData) : base(accessor, savedData)
	{
		// A project file whose settings are not mbed settings stops construction here with an
		// exception.
		projectSettings = (ProjectSettings.Project as MbedProjectSubsystemSettings) ?? throw new Exception($"{ProjectSettings.SavedFileName} is not an Mbed-based project");

		headerDiscovery = new ArduinoHeaderDiscovery(this);

		// A missing ProjectModeSettings object and an all-default GUID both count as "no GUID", so
		// a new one is generated and saved right away.
		if ((projectSettings.ProjectModeSettings?.ProjectGUID ?? default) == default)
		{
			if (projectSettings.ProjectModeSettings == null)
				projectSettings.ProjectModeSettings = new MbedProjectModeSettings();
			projectSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			ProjectSettings.SaveOrThrow();
		}

		// Projects with no configurations get the single default K64F platform from
		// CreateDefaultConfigurations.
		if ((savedData.Configurations?.Count ?? 0) == 0)
		{
			savedData.Configurations = MbedPlatformConfigurations.CreateDefaultConfigurations();
			ProjectSettings.SaveOrThrow();
		}

		// Each configuration gets an empty mbed settings extension if it has none, so later code
		// can rely on it being non-null.
		foreach (var cfg in savedData.Configurations.EnsureNotNull())
		{
			if (cfg.ProjectSettingsExtension == null)
				cfg.ProjectSettingsExtension = new MbedProjectSubsystemSettingsExtension();
			ProjectSettings.SaveOrThrow();
		}

		// Built after the configuration fixes above, because its constructor reads
		// ProjectSettings.Configurations.
		platformConfigurations = new MbedPlatformConfigurations(this);
		configurationSource = platformConfigurations;

		codeModel = new MbedProjectNode(this);
	}

	/// <summary>
	/// Replaces slashes and dots with spaces, e.g. "NUCLEO/F4.x" becomes "NUCLEO F4 x"; used for
	/// PlatformName while MCUName keeps the raw name.
	/// </summary>
	public static string SanitizePlatformName(string sName)
	{
		return sName.Replace("/", " ").Replace(".", " ");
	}

	protected override void WritePatchedProfile()
	{
		// Writes only a placeholder line to PatchedProfile.json in the build directory.
		File.WriteAllText(ProjectContext.BuildDirectory + @"\PatchedProfile.json", "#This file must be regenerated before the build");
	}

	private static string StripQuotes(string sPath)
	{
		return sPath.Replace("\"", "");
	}

	public MbedProjectNode CodeModel => (MbedProjectNode)codeModel;

	/// <summary>
	/// The mbed platforms of the project, each with its configurations.
	/// </summary>
	public MbedPlatformConfigurations Platforms => platformConfigurations;

	public override BrowseSettings ProjectLocation
	{
		get
		{
			// Falls back to the folder of the project file when there is no project context.
			string dir = ProjectContext?.ProjectDirectory ?? Path.GetDirectoryName(ProjectFilePath);
			return new BrowseSettings(dir, dir, false);
		}
	}

	public override AdvancedProjectModeSettingsBase AdvancedModeSettings => projectSettings.ProjectModeSettings;

	public MbedProjectModeSettings MbedModeSettings => projectSettings.ProjectModeSettings;

	/// <summary>
	/// Resolves sSubPath against the project directory, or against the test case folder when the
	/// target is a ProjectFileNode with a test path, e.g. "out" gives "&lt;testdir&gt;\out"; an
	/// empty sSubPath returns the directory itself.
	/// </summary>
	public override string MatchesTarget(BuildTarget2 c, string sSubPath, bool a)
	{
		var dir = ProjectLocation.Path;
		if (c is ProjectFileNode f && f.Test.TestCase.FullPath != null)
			dir = f.Test.TestCase.FullPath;

		if (string.IsNullOrEmpty(sSubPath))
			return dir;
		return Path.Combine(dir, sSubPath);
	}

	public bool IsTestBuild
	{
		get { return isTestBuild; }
		private set { isTestBuild = value; }
	}

	protected override ProjectBuildBase CreateCodeModelBuilder(DeviceInfo c, BuildEnvironment2 mSrc, BuildSystemBase.BuildRequest tag)
	{
		// Test mode needs both the Custom edition and a configuration flagged TestMode; the result
		// is also stored in IsTestBuild.
		bool testMode = EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false) && c is MbedPlatformConfiguration cfg && cfg.TestMode;
		IsTestBuild = testMode;

		// The last argument is true only when the request is a RestoreMbedOsRequest, as
		// OfferMbedOsRestore sends.
		return new MbedBuildSystem(this, mSrc, ProjectContext, testMode, tag is RestoreMbedOsRequest);
	}

	/// <summary>
	/// Uses the first analysis result and looks for a single TARGET_ folder that compiled inputs
	/// come from.
	/// </summary>
	protected override BuildTarget2 CreateCodeModelTarget(ProjectAnalysisResult[] scenarioMatch)
	{
		// pick the first target group in the list
		var selectedTarget = scenarioMatch?.FirstOrDefault();
		if (selectedTarget == null)
			throw new Exception("Invalid or missing Mbed target group");

		var selectedTargetStuff = selectedTarget;

		string targetDirectory = null;
		// Example: with MbedOSDirectory C:\p\mbed-os and TargetName K64F, an input at
		// C:\p\mbed-os\targets\TARGET_NXP\TARGET_K64F\a.c matches the "\TARGET_K64F\" marker, and
		// C:\p\mbed-os\targets\TARGET_NXP\TARGET_K64F is recorded without the trailing backslash.
		if (!string.IsNullOrEmpty(mbedProject.TargetName) && !string.IsNullOrEmpty(mbedProject.MbedOSDirectory))
		{
			var baseTargetsDir = Path.GetFullPath(Path.Combine(mbedProject.MbedOSDirectory, "targets"));
			var targetMarker = "\\TARGET_" + mbedProject.TargetName + "\\";
			var targetsFound = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var kv in selectedTargetStuff.CodeModel.Targets.EnsureNotNull())
				foreach (var cm in kv.Value.Inputs)
				{
					if (cm.Compilation.Location == null) continue;
					if (Path.GetFullPath(cm.Compilation.Location.FullPath).StartsWith(baseTargetsDir, StringComparison.InvariantCultureIgnoreCase))
					{
						var fullName = cm.Compilation.Location.FullPath;
						// The search starts past the length of the targets root, so the marker is
						// only found below that folder.
						var targetPos = fullName.IndexOf(targetMarker, baseTargetsDir.Length, StringComparison.InvariantCultureIgnoreCase);
						if (targetPos != -1)
							targetsFound.Add(fullName.Substring(0, targetPos + targetMarker.Length - 1));
					}
				}

			// The directory is used only when exactly one candidate is found; with several it is
			// logged and left null, as it is with none.
			if (targetsFound.Count == 1)
			{
				targetDirectory = targetsFound.First();
			}
			else if (targetsFound.Count > 0)
			{
				Diagnostics2.Log.Info("Found multiple potential targets dirs:");
				foreach (var t in targetsFound)
					Diagnostics2.Log.Info("\t" + t);
			}
		}

		return new MbedTarget(selectedTargetStuff, selectedTargetStuff.PrimaryTarget, targetDirectory, mbedProject.ProjectDirectory);
	}

	/// <summary>
	/// Copies the current target's entry from the mbed OS targets\targets.json into the project's
	/// custom_targets.json under the name picked in the dialog, keeping existing custom entries,
	/// then adds the new platform.
	/// </summary>
	public void CloneMbedTarget(string current, string projectDir)
	{
		var result = CloneMbedTargetWindow.Run(new CloneMbedTargetWindow.Parameters
		{
			CurrentTargetDirectory = current,
			ProjectDirectory = projectDir,
			CurrentTargetName = mbedProject.TargetName,
		});

		string customTargetsPath = Path.Combine(mbedProject.ProjectDirectory, "custom_targets.json");

		var oldCustomTargets = new JSONObject.Dictionary();
		if (File.Exists(customTargetsPath))
			oldCustomTargets = JsonReader.ParseDocument(File.ReadAllText(customTargetsPath)) as JSONObject.Dictionary ?? throw new Exception($"Failed to parse {customTargetsPath}");

		var officialTargetsPath = Path.Combine(mbedProject.MbedOSDirectory, @"targets\targets.json");
		if (!File.Exists(officialTargetsPath))
			throw new Exception($"Missing {officialTargetsPath}");
		var officialTargets = JsonReader.ParseDocument(File.ReadAllText(officialTargetsPath)) as JSONObject.Dictionary ?? throw new Exception($"Failed to parse {officialTargetsPath}");
		// A target name missing from targets.json ends the clone with an exception before any file
		// is written.
		var targetToDuplicate = officialTargets.Contents.GetOrDefault(mbedProject.TargetName) ?? throw new Exception($"No definition for {mbedProject.TargetName} in {officialTargetsPath}.");

		oldCustomTargets.Contents[result.SelectedTargetName] = targetToDuplicate;
		File.WriteAllText(customTargetsPath, oldCustomTargets.Format(JSONObject.FormatFlags.None));

		var cfgsAdded = new List<ConfigurationIdentifier>();
		platformConfigurations.AddPlatform(result.SelectedTargetName, cfgsAdded);
		// Each distinct platform name among the added configurations is registered once with the
		// active solution session, if there is one.
		foreach (var c in cfgsAdded.Select(c => c.Platform).Distinct())
			AppHost.ActionRunner.ActiveSession?.AddSolutionPlatform(c, null, false);

		Dialogs2.ShowMessage($"Successfully created the '{result.SelectedTargetName}' platform. You can switch to it via Visual Studio Configuration Manager.");
	}

	protected override bool IsComponentFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode a)
	{
		// No file in an mbed project is treated as a component file.
		return false;
	}

	protected override SourceItemNode CreateTargetNode(BuildTarget2 a)
	{
		if (a is MbedTarget)
			return new MbedSourceFolderNode(this, a as MbedTarget);
		return base.CreateTargetNode(a);
	}

	/// <summary>
	/// Chooses a node type by the runtime type of the item, checked in this order; anything else
	/// goes to the base implementation.
	/// </summary>
	public override AnalysisResult CreateNodeFor(IIdentifiable a, NullSettingsSerializer b)
	{
		if (a is MbedProjectSettings libraries)
			return new LibrariesFolderNode(this, libraries);
		else if (a is MbedTestsFolder folder)
			return new MbedTestsFolderNode(this, folder);
		else if (a is MbedPackageInfo loading)
			return new MbedLoadingNode(this, loading);
		else if (a is MbedLibraryItem library)
			return new MbedLibraryNode(this, library);
		else if (a is ProjectFileNode test)
			return new MbedTestItem(this, test);
		else if (a is TestFileInfo testFile)
			return new TestFileItem(this, testFile);
		return base.CreateNodeFor(a, b);
	}

	public override string GetItemDisplayName(object a)
	{
		return base.GetItemDisplayName(a);
	}

	public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string targetRelativePath)
	{
		throw new NotSupportedException("Cannot add include directories to Mbed projects");
	}

	public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> dirs, DiscoveredHeaderDirectoryAddContext context)
	{
		throw new NotSupportedException("Cannot add include directories to Mbed projects");
	}

	public override bool TryGetVirtualFolder(BuildTarget t, CMakeProjectModel.FolderMode commonBuildData, out VirtualSourceFolder compiledSubFolder, bool callerReleaseMode = false)
	{
		// Mbed projects have no virtual source folders, so this always reports none.
		compiledSubFolder = null;
		return false;
	}

	/// <summary>
	/// After the base fills the build info, reads the first external-directory analysis result to
	/// add a memory map, a linker script, target macros, tests and the stdio baud rate.
	/// </summary>
	protected override void ApplyBuildInfo(DeviceInfo buildConfiguration, IDELevelProjectInfoForBuilding a)
	{
		base.ApplyBuildInfo(buildConfiguration, a);

		var path = AnalysisResults?.OfType<ExternalDirectoryResult>()?.FirstOrDefault();
		if (path != null)
		{
			if (path.PrimaryTarget?.LinkerArguments != null)
			{
				Dictionary<string, MCUMemory> mems = new Dictionary<string, MCUMemory>();
				// Example: "-DMBED_RAM1_SIZE=0x10000" gives memory "RAM1" with size 0x10000;
				// "-DMBED_ROM_START=0x0" gives "ROM" with address 0, because the empty number
				// group adds nothing to the name.
				Regex rxMem = new Regex(@"-DMBED_(ROM|RAM)([0-9]*)_(START|SIZE)=0x([0-9a-fA-F]+)");
				string linkerScript = null;
				bool nextLinkerScript = false;
				foreach (var arg in path.PrimaryTarget.LinkerArguments)
				{
					// Set when the previous argument was a bare "-T", so this argument is the
					// linker script path.
					if (nextLinkerScript)
					{
						linkerScript = arg;
						nextLinkerScript = false;
					}
					if (arg.StartsWith("-DMBED"))
					{
						var m = rxMem.Match(arg);
						if (m.Success)
						{
							var memName = m.Groups[1].Value + m.Groups[2].Value;
							// Address starts at ulong.MaxValue to mark "no START seen"; the filter
							// on memories later drops entries without a start or with a zero size.
							var mem = mems.GetOrInsert(memName, name => new MCUMemory() { Name = name, Address = ulong.MaxValue });
							if (m.Groups[3].Value == "START")
								mem.Address = ulong.Parse(m.Groups[4].Value, System.Globalization.NumberStyles.HexNumber);
							else
								mem.Size = ulong.Parse(m.Groups[4].Value, System.Globalization.NumberStyles.HexNumber);
						}
					}
					else if (arg == "-T")
					{
						nextLinkerScript = true;
					}
					else if (arg.StartsWith("-T"))
					{
						// Handles the attached form, e.g. "-Tlink.ld" gives "link.ld".
						linkerScript = arg.Substring(2).Trim();
					}
				}

				//We use Replace() here because the linker script usually resides in the project dir, while the rest of paths are to the shared layer
				if (linkerScript != null && !Path.IsPathRooted(linkerScript) && ProjectContext != null)
				{
					linkerScript = linkerScript.Replace(path.RelativeDumpDirectory.Replace('\\', '/'), path.RelativeBuildDirectory);
					linkerScript = Path.Combine(ProjectContext.ProjectDirectory, linkerScript);
				}

				// Macros come from the primary target's first input, or else from the first input
				// of any target in the code model.
				var sourceFile = path.PrimaryTarget.Inputs.FirstOrDefault()?.Compilation;
				if (sourceFile == null)
				{
					sourceFile = path.CodeModel.Targets.EnsureNotNull()
						.Select(kv => kv.Value.Inputs == null ? null : kv.Value.Inputs.FirstOrDefault()?.Compilation)
						.WhereNotNull()
						.FirstOrDefault();
				}

				var macros = new List<CodeModelEntry.PreprocessorMacro>();
				if (sourceFile != null)
				{
					// Only -DTARGET_ flags are kept; "-DTARGET_K64F" becomes the macro TARGET_K64F
					// after the "-D" is removed.
					foreach (var header in sourceFile.FlagSets)
						foreach (var flag in header.CommandLine.EnsureNotNull())
							if (flag.StartsWith("-DTARGET_"))
								macros.Add(CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(flag.Substring(2), false));
				}

				var memories = mems.Values.ArrayWhere(m => m.Address != ulong.MaxValue && m.Size != 0);

				var tests = new List<BuiltTestBinary>();
				// Every library source with test cases adds one test binary for each entry that
				// has a built node.
				foreach (var node in (path.CodeModel?.Targets?.Values).EnsureNotNull())
				{
					if (node.Source is LibrarySourceBase lib && lib.TestCases != null)
					{
						foreach (ProjectEntry3 entry in lib.TestCases)
						{
							if (entry.Node != null)
								tests.Add(new BuiltTestBinary { FullPath = entry.Node.FullPath, SourceDirectory = entry.TestCase.FullPath });
						}
					}
				}

				var ide = new MbedProjectIDEInfo
				{
					OptionalMemoryMap = new AdvancedMemoryMap { Memories = memories },
					TargetSpecificMacros = macros.ToArray(),
				};

				ide.IsDebugConfiguration = buildConfiguration?.IsDebug ?? false;
				ide.Tests = tests.ToArray();

				// When the macro is missing or not a number, SerialBaudRate is left at 0.
				int.TryParse(path.Macros?.GetOrDefault(RegularExpressionCollection.Instance.BuildMessages.Mbed.StdioBaudRateMacro), out ide.SerialBaudRate);

				// Only the memories named exactly "ROM" and "RAM" fill the FLASH and RAM fields;
				// ROM is also flagged as the default FLASH.
				if (mems.TryGetValue("ROM", out var rom))
				{
					rom.Flags |= MCUMemoryFlags.IsDefaultFLASH;
					ide.FLASHSize = (int)rom.Size;
					ide.FLASHBase = (uint)rom.Address;
				}

				if (mems.TryGetValue("RAM", out var ram))
				{
					ide.RAMSize = (int)ram.Size;
					ide.RAMBase = (uint)ram.Address;
				}

				a.ProjectSpecificInfo = ide;

				a.KnownLinkerScript = new LinkerScriptInfo(linkerScript, null);
			}
		}
	}

	internal override void HandleFilePath(string sExecutablePath)
	{
		// Marks the path hidden before the base handling runs.
		DirectoryUtils.MarkHidden(sExecutablePath);
		base.HandleFilePath(sExecutablePath);
	}

	/// <summary>
	/// Tries the mbed quick check first; if it throws, the error is logged and the base check
	/// decides.
	/// </summary>
	public override bool IsUpToDate(bool release, DeviceInfo b)
	{
		try
		{
			if (ProjectContext != null)
				return new MbedUpToDateChecker(ProjectContext).IsUpToDate();
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to perform a quick up-to-date check");
		}

		return base.IsUpToDate(release, b);
	}

	protected override void RegisterOutputFilters(BuildLogParser a)
	{
		base.RegisterOutputFilters(a);
		// Adds the progress parser on top of the base output filters.
		a.AddRecordReader(new MbedBuildProgressParser());
	}

	public MbedBuildSubsystemSettings GetBuildSettingsSubsystem()
	{
		MbedBuildSubsystemSettingsExtension spec;
		// The extension from GetSettings goes unused; only the settings object is returned.
		return ProjectContext.GetSubsystem<MbedService>(true).GetSettings(ProjectContext, out spec);
	}

	/// <summary>
	/// Sets every MBED_BUILD_TIMESTAMP macro value to "0" before the base reset; each edited entry
	/// is written back through the indexer.
	/// </summary>
	protected override void ResetBuildTimestamp(CodeModelEntry.FileConfiguration a)
	{
		if (a?.PreprocessorMacros != null)
		{
			for (int i = 0; i < a.PreprocessorMacros.Count; i++)
			{
				if (a.PreprocessorMacros[i].Key == "MBED_BUILD_TIMESTAMP")
				{
					var m = a.PreprocessorMacros[i];
					m.Value = "0";
					a.PreprocessorMacros[i] = m;
				}
			}
		}
		base.ResetBuildTimestamp(a);
	}

	/// <summary>
	/// A test build request always sets the test context and returns early; otherwise a TestMode
	/// configuration gets a BuildTests context built from the active test cases.
	/// </summary>
	protected override IDELevelProjectInfoForBuilding GetBuildInfo(DeviceInfo mode, EntryBase overrides)
	{
		var result = base.GetBuildInfo(mode, overrides);
		var mbedIDE = result?.ProjectSpecificInfo as MbedProjectIDEInfo;

		var mbed = mode as MbedPlatformConfiguration;
		var sourceFile = AnalysisResults?.OfType<TestCaseListProvider>()?.FirstOrDefault();

		if (overrides is MbedTestBuildRequest overrideCtx)
		{
			if (mbedIDE != null)
				mbedIDE.TestBuildContext = overrideCtx.Context;
			return result;
		}

		if (mbedIDE != null && mbed != null && mbed.TestMode)
			if (sourceFile?.TestCases != null)
				mbedIDE.TestBuildContext = new MbedUnitTestBuildContext { Mode = MbedUnitTestBuildContext.UnitTestMode.BuildTests, SelectedTestCases = sourceFile.TestCases.ActiveTestCases.ToArray() };
		return result;
	}

	protected override void LoadMbedSettings(PathSegments a, BuildEnvironment2 b)
	{
		base.LoadMbedSettings(a, b);
		var mcuProvider = a.GetSubsystem<MbedService>(true);

		// Opens the mbed project handle that target selection, cloning and test-state lookup read.
		this.mbedProject = mcuProvider.OpenProject(a, true);
	}

	public MbedTestCaseState GetTestCaseState(MbedTestCase a)
	{
		// A stored user choice wins. Otherwise, tests without a path are hidden, tests under the
		// mbedProject.MbedOSDirectory directory are disabled and all others are enabled. A null name is stored under the
		// empty key.
		if (MbedModeSettings.TestCaseStateDictionary.TryGetValue(a.Name ?? "", out MbedTestCaseState mbedTestCaseState))
			return mbedTestCaseState;

		var assetsDirPrefix = mbedProject.MbedOSDirectory + "\\";
		if (a.FullPath == null)
			return MbedTestCaseState.Hidden;

		if (a.FullPath.StartsWith(assetsDirPrefix, StringComparison.InvariantCultureIgnoreCase))
			return MbedTestCaseState.Disabled;

		return MbedTestCaseState.Enabled;
	}

	/// <summary>
	/// Stores the state under each test's name, with null names under "" as in GetTestCaseState,
	/// then saves and reloads the sources and code model so the change takes effect.
	/// </summary>
	public void SetTestCaseStates(MbedTestCase[] tests, MbedTestCaseState state)
	{
		foreach (var t in tests.EnsureNotNull())
		{
			MbedModeSettings.TestCaseStateDictionary[t.Name ?? ""] = state;
		}
		SaveSettings();
		base.ReloadSources();
		ReloadCodeModel(false, null);
	}

	public void BuildUnitTests(MbedTestCase[] tests, MbedUnitTestBuildContext.UnitTestMode mode)
	{
		// Builds only the given tests in the requested mode; the request reaches GetBuildInfo as
		// the test context.
		var mbedMode = new MbedTestBuildRequest { Context = new MbedUnitTestBuildContext { Mode = mode, SelectedTestCases = tests } };
		mbedMode.OnlyNeedImportedPaths = true;

		RebuildProjectAsync(mbedMode);
	}

	public override DeleteFlags GetFolderDeleteFlags()
	{
		return (DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage);
	}

	protected override void OfferMbedOsRestore(Exception ex)
	{
		base.OfferMbedOsRestore(ex);

		// Offers a restore only when no source directory is set, the project folder exists, it has
		// no mbed-os folder, and it does have mbed-os.lib.
		if (projectSettings.SourceDirectory == null && Directory.Exists(ProjectLocation.LocalPath) && !Directory.Exists((Path.Combine(ProjectLocation.LocalPath, @"mbed-os"))) && File.Exists(Path.Combine(ProjectLocation.LocalPath, @"mbed-os.lib")))
			if (Dialogs2.AskYesNo($"{PathUtil2.Canonicalize(ProjectFilePath)} is missing the mbed OS checkout. Would you like to try restoring it using mbed tools?"))
				ReloadCodeModel(false, new RestoreMbedOsRequest());
	}

	/// <summary>
	/// Configuration set made of each saved platform expanded into build configurations, with add
	/// and remove events sent through StatusChanged.
	/// </summary>
	public class MbedPlatformConfigurations : IStatusNotifier, ConfigurationSet
	{
		private readonly List<MbedPlatformConfiguration> configurationList;
		private readonly MbedProjectSubsystem project;

		public MbedPlatformConfigurations(MbedProjectSubsystem a)
		{
			configurationList = new List<MbedPlatformConfiguration>();
			this.project = a;

			// Only the first saved configuration for each platform name is expanded;
			// configurations with a null PlatformName are skipped.
			var seenConfigs = new HashSet<string>();

			foreach (var c in this.project.ProjectSettings.Configurations)
				if (c.PlatformName != null && !seenConfigs.Contains(c.PlatformName))
				{
					seenConfigs.Add(c.PlatformName);
					configurationList.AddRange(EnumerateConfigurations(c));
				}
		}

		private IEnumerable<MbedPlatformConfiguration> EnumerateConfigurations(VisualGDBConfiguration cfg)
		{
			// Yields Debug then Release; with the Custom edition each one is followed by its test
			// variant, giving four configurations per platform instead of two.
			foreach (var debug in new[] { true, false })
			{
				yield return new MbedPlatformConfiguration(cfg, debug, false);
				if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
					yield return new MbedPlatformConfiguration(cfg, debug, true);
			}
		}

		public DeviceInfo[] Configurations => configurationList.ToArray();

		public event EventHandler<SourceEventArgs> StatusChanged;

		/// <summary>
		/// Saves a new platform entry, announces each configuration made from it and adds their
		/// identities to addedConfigs for the caller.
		/// </summary>
		public void AddPlatform(string newPlatform, List<ConfigurationIdentifier> addedConfigs)
		{
			VisualGDBConfiguration npi = new VisualGDBConfiguration()
			{
				PlatformName = SanitizePlatformName(newPlatform),
				ProjectSettingsExtension = new ProjectSubsystemSettingsExtensionBase(),
				BuildSettingsExtension = new MbedBuildSubsystemSettingsExtension { MCUName = newPlatform },
				DebugSettingsOverride = new EmbeddedDebugSubsystemSettings(),
			};
			project.ProjectSettings.Configurations.Add(npi);
			foreach (var cfg in EnumerateConfigurations(npi))
				AddConfiguration(cfg, addedConfigs);
			project.SaveSettings();
		}

		public void RemovePlatform(string mcuName, List<ConfigurationIdentifier> removedConfigs)
		{
			// Works on a copy because matching configurations are removed from the list during the
			// loop; matches on MCUName, not on the sanitized platform name.
			foreach (var m in configurationList.ToArray())
			{
				if (m.BuildSettings?.MCUName == mcuName)
				{
					configurationList.Remove(m);
					project.ProjectSettings.Configurations.Remove(m.Configuration);
					project.SaveSettings();
					StatusChanged?.Invoke(this, new SourceEventArgs { Message = m.ConfigurationKey, Source = EventOwner.Removed });
					removedConfigs.Add(m.ConfigurationIdentity);
				}
			}
		}

		private void AddConfiguration(MbedPlatformConfiguration cfg, List<ConfigurationIdentifier> addedConfigs)
		{
			configurationList.Add(cfg);
			StatusChanged?.Invoke(this, new SourceEventArgs { Message = cfg.ConfigurationKey, Source = EventOwner.Added });
			addedConfigs.Add(cfg.ConfigurationIdentity);
		}

		/// <summary>
		/// Default used when a project has no configurations: one K64F platform.
		/// </summary>
		public static List<VisualGDBConfiguration> CreateDefaultConfigurations()
		{
			return new List<VisualGDBConfiguration>()
			{
				new VisualGDBConfiguration()
				{
					PlatformName = "K64F",
					ProjectSettingsExtension = new ProjectSubsystemSettingsExtensionBase(),
					BuildSettingsExtension = new MbedBuildSubsystemSettingsExtension { MCUName = "K64F" },
				}
			};
		}
	}

	/// <summary>
	/// One build configuration: a saved platform plus debug and test flags.
	/// </summary>
	public class MbedPlatformConfiguration : DeviceInfo
	{
		public bool DebugMode;
		public bool TestMode;
		public VisualGDBConfiguration Configuration;

		public MbedPlatformConfiguration(VisualGDBConfiguration vc, bool d, bool a)
		{
			DebugMode = d;
			TestMode = a;
			Configuration = vc;
		}

		public string BuildType
		{
			get
			{
				// A test configuration takes its name from
				// ConfigurationNames.GetTestConfigurationName applied to "Debug" or "Release".
				string type = DebugMode ? "Debug" : "Release";
				if (TestMode)
					return ConfigurationNames.GetTestConfigurationName(type);
				return type;
			}
		}

		public string PlatformName => Configuration.PlatformName;
		public string ImplicitConfigurationName => BuildType;
		public string ImplicitPlatformName => PlatformName;
		public bool? IsDebug => DebugMode;
		/// <summary>
		/// Example: a Debug, non-test K64F configuration has the key "Debug|K64F".
		/// </summary>
		public string ConfigurationKey => BuildType + "|" + PlatformName;

		public ConfigurationIdentifier ConfigurationIdentity => new ConfigurationIdentifier(BuildType, PlatformName);

		/// <summary>
		/// The cast throws if the platform's build extension is not mbed build settings.
		/// </summary>
		public MbedBuildSubsystemSettingsExtension BuildSettings => (MbedBuildSubsystemSettingsExtension)Configuration.BuildSettingsExtension;
	}

	public class MbedFileClassifier : BuildSystemBase.FileClassifier
	{
		/// <summary>
		/// Compares the lower-cased file name, so "MBED_APP.JSON", "mbed-os.lib" and ".mbedignore"
		/// count as build files; C/C++ sources and headers are Source.
		/// </summary>
		public BuildSystemBase.FileType Classify(string fullName)
		{
			var name = Path.GetFileName(fullName).ToLower();
			if (name == "mbed_app.json" || name == "mbed_lib.json" || name.EndsWith(".lib") || name.EndsWith(".bld") || name == ".mbedignore")
				return BuildSystemBase.FileType.Makefile;

			if (CMakeProjectModel.IsSourceFile(fullName) || CMakeProjectModel.IsHeaderFile(fullName))
				return BuildSystemBase.FileType.Source;

			return BuildSystemBase.FileType.Other;
		}
	}

	public class MbedUpToDateChecker : BuildSystemBase.QuickCheckBase
	{
		public MbedUpToDateChecker(PathSegments txTarget)
		: base(txTarget)
		{
		}
	}

	private class MbedBuildProgressParser : IRecordReader
	{
		private readonly Regex progressPattern;

		public int Count => 10;

		/// <summary>
		/// Example: "[ 42.50%]" sets Fraction to 0.425; the number must have a decimal point, so
		/// "[100%]" does not match and leaves result unchanged.
		/// </summary>
		public void Read(ref string line, ref ProgressInfo result)
		{
			var m = this.progressPattern.Match(line);
			if (m.Success && double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pct))
			{
				result = new ProgressInfo { Fraction = pct / 100, Text = "Building...", HasProgress = true };
			}
		}

		public MbedBuildProgressParser()
		{
			this.progressPattern = new Regex(@"\[ *([0-9]+\.[0-9]+)%\]");
		}
	}

	/// <summary>
	/// Carries a unit-test build context from BuildUnitTests to GetBuildInfo.
	/// </summary>
	private class MbedTestBuildRequest : EntryBase
	{
		public MbedUnitTestBuildContext Context;

		public MbedTestBuildRequest()
		{
		}
	}

	/// <summary>
	/// Marker request; CreateCodeModelBuilder checks for this type to pass the restore flag to
	/// MbedBuildSystem.
	/// </summary>
	public class RestoreMbedOsRequest : BuildSystemBase.BuildRequest
	{
	}
}
