/*
 * Adapts the generic CMake project to ESP-IDF. After each configure run, UpdateTargetModel calls
 * CreateProjectInfo, which reads project_description.json, sdkconfig and flasher_args.json from
 * the build directory and sorts the CMake targets into the main component, user components, IDF
 * components and other targets. The resulting IdfProjectConfig is stored in ProjectInfo and used
 * by the tree, the debug info, the unit-test listing and the command handlers.
 * OnBeforeStateApplied records IDF_PATH in the build directory when the project is loaded, and
 * OnBeforeBuild deletes that directory if IDF_PATH has changed since then. Tree commands either
 * open a smart terminal running idf.py, build the "flash" target, or run esptool.py through Python
 * to read or write partitions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Services;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using GardaTec.Terminal;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.CMakeClient;
using Model = GardaTec.Terminal.SmartTerminalToolWindow.ModelImpl;

internal partial class EspIdfCMakeProjectModel : CMakeProject, INullableSink
{
	/// <summary>
	/// Filters for embedded toolchains, each given a semicolon-separated list of names;
	/// AnyEspToolchain joins the ESP32 and ESP8266 lists into one.
	/// </summary>
	internal static readonly ToolchainFilter Esp32Toolchain = new ToolchainFilter(ToolchainType.Embedded, "xtensa-esp32-elf;esp32", null);
	internal static readonly ToolchainFilter Esp8266Toolchain = new ToolchainFilter(ToolchainType.Embedded, "xtensa-lx106-elf;esp8266", null);
	internal static readonly ToolchainFilter AnyEspToolchain = new ToolchainFilter(ToolchainType.Embedded, "xtensa-esp32-elf;esp32;xtensa-lx106-elf;esp8266", null);

	/// <summary>
	/// Shared ESP-IDF settings. They are read for the checkout, COM port and baud rate, and are
	/// changed in place by SetMainComponent, ApplyUnitTestSelection and the out argument of the
	/// prerequisite check.
	/// </summary>
	private CMakeBuildSubsystemSettings.ESPIDFSettings _settings;

	/// <summary>
	/// The file in the build directory that records the IDF_PATH of the last configure run, and
	/// the subfolder of a component that holds its unit tests.
	/// </summary>
	const string IdfPathFileName = "idf_path.txt";
	const string TestSubdirectory = "test";
	/// <summary>
	/// Stays null until CreateOutputTracker runs, which is why OnBeforeStateApplied refreshes it
	/// through ?.
	/// </summary>
	private PartitionTableItem _partitionTableItem;

	public EspIdfCMakeProjectModel(CMakeProjectService host, VisualGDB.VisualGDBProjectSettings2 projectSettings, CMakeBuildSubsystemSettings.ESPIDFSettings IDFSettings)
		: base(host, projectSettings)
	{
		_settings = IDFSettings;
		// ForceBuildBeforeDebug makes a debug session start with a build, so flasher_args.json and
		// the images match the current sources.
		SourceFileSettings = new PartitionNodeFactory();
		ForceBuildBeforeDebug = true;
	}

	/// <summary>
	/// ModelBuilder casts EditManager to EspIdfProject3, the same type created here.
	/// </summary>
	protected override CMakeEditManager CreateTargetTracker() => new EspIdfProject3(this);

	/// <summary>
	/// Returns null (no filter) on the primary platform without a build host, when no IDF checkout
	/// path is found, or when dravidor_env_cache.txt already exists in that checkout. Otherwise it
	/// returns a delegate that ignores its argument, logs a message, calls CreateCommandContext
	/// with detailed reporting for its side effect, and always returns true.
	/// </summary>
	protected override Func<BuildOptions, bool> CreateBuildMessageFilter(PathSegments segments, BuildEnvironment2 environment)
	{
		if (Platform2.IsPrimaryPlatform && segments.BuildHost == null)
			return null;

		var cmakeSettings = segments.GetSubsystem<EnvironmentService>(false) ?? throw new Exception("Failed to obtain CMake build subsystem");

		// The as-cast yields null when the effective extension is not ESP-IDF. In that case a null
		// checkout is passed to GetIDFPath.
		var ESPIDFSettings = cmakeSettings.Settings.ProjectModeSettings?.EffectiveExtension as
			CMakeBuildSubsystemSettings.ESPIDFSettings;

		string envDir = CheckoutLocator.GetIDFPath(segments, ESPIDFSettings?.IDFCheckout);

		if (envDir == null)
			return null;

		if (File.Exists(Path.Combine(envDir, "dravidor_env_cache.txt")))
		{
			return null; //The environment has been prepared during CMake runs
		}

		return el =>
		{
			environment.WriteLine("Rebuilding ESP-IDF environment cache...", false, null);
			cmakeSettings.CreateCommandContext(segments, ReportOptions.Detailed);
			return true;
		};
	}

	/// <summary>
	/// Inserts an UnresolvedComponentTarget in front of each configuration that is no test
	/// configuration. The extra i++ skips past the configuration that just moved forward, so each original
	/// entry is checked only once and nothing is inserted twice.
	/// </summary>
	protected override DeviceInfo[] CreateConfigurations()
	{
		List<DeviceInfo> result = base.CreateConfigurations().ToList();

		// Test configurations are only added when the Custom edition is available. Otherwise the
		// base list is returned unchanged.
		if (EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
		{
			for (int i = 0; i < result.Count; i++)
			{
				if (ConfigurationNames.GetMainConfigurationName(result[i].ImplicitConfigurationName) == null)
				{
					// Example: from [A, B], i=0 inserts U(A) to give [U(A), A, B]; i becomes 1 and
					// the loop step moves it to 2, which is B. Inserting there gives [U(A), A,
					// U(B), B].
					result.Insert(i, new UnresolvedComponentTarget(this, result[i].ImplicitConfigurationName));
					i++;
				}
			}
		}

		return result.ToArray();
	}

	/// <summary>
	/// Throws when the file is missing. The only caller, CreateProjectInfo, catches and logs this,
	/// so the description simply stays unset.
	/// </summary>
	static ESPIDFProjectDescription ParseProjectDescriptionFile(string buildDir)
	{
		string jsonPath = Path.Combine(buildDir, "project_description.json");
		if (!File.Exists(jsonPath))
			throw new Exception(jsonPath + " doesn't exist.");

		return (ESPIDFProjectDescription)JsonSerialization.DeserializeValue(
			typeof(ESPIDFProjectDescription), JsonReader.ParseDocument(File.ReadAllText(jsonPath)), false);
	}

	/// <summary>
	/// Compares the IDF_PATH of this build with the one that OnBeforeStateApplied saved in
	/// idf_path.txt. When they differ, the whole build directory is deleted so CMake configures
	/// from scratch. Any failure is only logged, and the build goes on.
	/// </summary>
	protected override void OnBeforeBuild(CMakeConfiguration configuration, BuildEnvironment2 environment)
	{
		base.OnBeforeBuild(configuration, environment);
		try
		{
			string path = Path.Combine(configuration.BuildDirectory, IdfPathFileName);
			// Nothing is checked when the configuration has no IDF_PATH, or on the first build,
			// before idf_path.txt exists.
			string idfPath = configuration.EnvironmentVariables?.FirstOrDefault(x => x.VariableName == "IDF_PATH")?.Value;

			if (idfPath != null)
				idfPath = Path.GetFullPath(idfPath);
			if (idfPath != null && File.Exists(path))
			{
				// Trim drops the trailing newline. GetFullPath normalises both sides, so spellings
				// of one path that differ only in form compare equal; the comparison also ignores
				// case.
				string old = Path.GetFullPath(File.ReadAllText(path).Trim());
				if (StringComparer.InvariantCultureIgnoreCase.Compare(idfPath, old) != 0 && configuration.BuildDirectory.Length >
					5) // Clean the extra paranoid way as the cache may refer to non-existent files after the initial checkout.
				{
					environment?.WriteLine($"ESP-IDF path changed from {old} to {idfPath}. Deleting {configuration.BuildDirectory}...", false, null);
					Cleaner.DeleteDirectoryWithRetry(Path.GetFullPath(configuration.BuildDirectory), 5d);
				}
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex,
				"Failed to check the ESP-IDF project parameters consistency");
		}
	}

	/// <summary>
	/// Passes the flasher_args.json offsets and images, resolved against the build directory, to
	/// the debugger as AdditionalEmbeddedVariables. A missing ProjectInfo fails at the
	/// build-directory check; any error is logged and leaves the base values in place.
	/// </summary>
	protected override void FillDebugInfo(
		IDELevelProjectInfoForDebugging generatorInfo, BuildConfigurationBase configuration, CMakeTargetItem item)
	{
		base.FillDebugInfo(generatorInfo, configuration, item);
		try
		{
			string dir = ProjectInfo?.BuildDirectory;
			if (dir == null)
				throw new Exception("Unable to determine CMake build directory");
			ESPIDFFlasherArgs data = (ProjectInfo ?? throw new Exception("Unknown flasher args")).FlasherArgs;
			generatorInfo.AdditionalEmbeddedVariables = data.GetCommandLine(dir);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to query ESP-IDF-specific CMake info");
		}
	}

	public ToolchainInfo ModelSubsystem => Context?.Toolchain;

	/// <summary>
	/// Adds ESP-IDF data to the IDE-level info: memory usage output, ESPPORT/ESPBAUD environment
	/// variables, the sdkconfig path and project description, and the testable components in
	/// unit-test mode. It then looks for a matching gdb in the SDK's export environment. The gdb
	/// search runs even when CMakeInfo is null.
	/// </summary>
	protected override void FillProjectInfo(IDELevelProjectInfoForDebugging buildInfo, BuildConfigurationBase configuration)
	{
		base.FillProjectInfo(buildInfo, configuration);
		if (buildInfo.CMakeInfo != null)
		{
			buildInfo.CMakeInfo.ShowMemoryUsageOutput = true;
			// Port and baud rate are variable-expanded when a Context exists, and used raw
			// otherwise. A record whose value is null or empty is dropped, so an unset COM port
			// adds no ESPPORT at all.
			buildInfo.CMakeInfo.ExtraBuildEnvironment = new ModifiedEnvirionment
			{
				Records = new[]
				{
					new ModifiedEnvirionment.Record("ESPPORT", Context?.BuildEnv.ExpandVariables(_settings.COMPort) ?? _settings.COMPort),
					new ModifiedEnvirionment.Record("ESPBAUD", Context?.BuildEnv.ExpandVariables(_settings.BaudRate) ?? _settings.BaudRate),
				}.Where(r => !string.IsNullOrEmpty(r.Value)).ToList()
			};

			var extension = new CMakeSpecificIDEInfo.ESPIDFExtension
			{
				SDKConfigFile = ProjectInfo?.SdkConfigPath,
				ProjectDescription = ProjectInfo?.Description
			};
			buildInfo.CMakeInfo.Extension = extension;

			if (IsUnitTestMode)
			{
				buildInfo.CMakeInfo.HasUnitTests = true;
				// Only components with HostStateKind.Configured are listed. CreateProjectInfo sets
				// that kind only on static libraries that have a test subfolder. Targets without a
				// source directory give null and are dropped by WhereNotNullArray.
				IEnumerable<ProjectModel2.ProjectTarget> targets = ProjectInfo?.Components;
				if (targets == null)
					extension.TestableComponents = null;
				else
					extension.TestableComponents = DataExtensions.WhereNotNullArray(targets
						.Where(t => (t.State as HostState)?.Kind == HostState.HostStateKind.Configured)
						.Select(CreateTestableComponentInfo));
			}
		}

		EspIdfLocations sdk = FindSdk();
		if (sdk != null)
		{
			IdfProjectConfig project = ProjectInfo;
			if (project != null)
			{
				// With monitor_toolprefix "xtensa-esp32-elf-" this is xtensa-esp32-elf-gdb plus
				// the platform executable extension. A null Description concatenates as empty and
				// gives plain "gdb".
				string gdbName = project.Description?.monitor_toolprefix + "gdb" + Platform2.ExecutableExtension;
				EspIdfLocations.ExportEnvironment environment = sdk.GetExportEnvironment(project.IdfPath);
				Diagnostics2.Log.Info($"Trying to locate {gdbName} for debugging {this.ProjectFilePath}...");
				// The first export path that contains the file wins. If none does,
				// GDBExecutableOverride is left unset.
				foreach (string dir in environment.Paths)
				{
					string candidate = Path.Combine(dir, gdbName);
					if (File.Exists(candidate))
					{
						Diagnostics2.Log.Info("GDB found in " + candidate + "!");
						buildInfo.GDBExecutableOverride = candidate;
						return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Prefers the toolchain's own SDK object when it is an EspIdfLocations. Otherwise it falls
	/// back to the catalog's SdkManager, but only for projects with a build host. It returns null
	/// in all other cases, and then the gdb search is skipped.
	/// </summary>
	private EspIdfLocations FindSdk()
	{
		if (Context?.Toolchain?.Sdk is EspIdfLocations sdk)
			return sdk;

		if (Context?.BuildHost != null)
			return AppHost.FrameworkCatalog.SdkManager;

		return null;
	}

	/// <summary>
	/// Example: source directory /p/components/foo gives ComponentName "foo" and TestPath set to
	/// the full path of /p/components/foo/test.
	/// </summary>
	private CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo CreateTestableComponentInfo(ProjectModel2.ProjectTarget target)
	{
		string dir = target?.SourceDirectory;
		if (dir == null)
			return null;

		return new CMakeSpecificIDEInfo.ESPIDFExtension.TestableComponentInfo
		{
			ComponentName = Path.GetFileName(dir),
			TestPath = Path.GetFullPath(Path.Combine(dir, TestSubdirectory))
		};
	}

	/// <summary>
	/// The two steps sit in separate try blocks, so failing to write idf_path.txt does not stop the
	/// partition table refresh.
	/// </summary>
	protected override void OnBeforeStateApplied(PathSegments segments, CMakeConfiguration configuration, NodeMode mode)
	{
		base.OnBeforeStateApplied(segments, configuration, mode);
		try
		{
			if (mode == NodeMode.Loaded)
			{
				// Only a loaded project records IDF_PATH. OnBeforeBuild later compares against this
				// value to detect a switch to another checkout.
				string idfPath = configuration.EnvironmentVariables?.FirstOrDefault(x => x.VariableName == "IDF_PATH")?.Value;
				if (idfPath != null && configuration.BuildDirectory != null)
					File.WriteAllText(Path.Combine(configuration.BuildDirectory, IdfPathFileName), idfPath);
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to save cached ESP-IDF CMake project info");
		}

		try
		{
			// The partition table view is refreshed once the configure run is over (its log is
			// closed when the project is no longer loading). Errors are ignored.
			if (mode != NodeMode.Loading)
				_partitionTableItem?.Refresh();
		}
		catch
		{
		}
	}

	/// <summary>
	/// Assigned only after CreateProjectInfo succeeds. If a later configure run fails to build the
	/// info, the previous value stays.
	/// </summary>
	public IdfProjectConfig ProjectInfo { get; private set; }

	/// <summary>
	/// Attaches a HostState to the target on first use. Any State object of another type is
	/// replaced.
	/// </summary>
	private static HostState GetHostState(ProjectModel2.ProjectTarget target)
	{
		if (target.State is HostState state)
			return state;
		target.State = state = new HostState();
		return state;
	}

	/// <summary>
	/// Builds the ESP-IDF tree for a finished configure run. Any exception, including
	/// CreateProjectInfo finding no executable or no component outside ESP-IDF, is logged, and the
	/// plain CMake tree from the base class is returned instead.
	/// </summary>
	protected override CMakeTargetItem UpdateTargetModel(ProjectModel2 model, bool loadFailed, ProjectStateData state, CMakeConfiguration configuration)
	{
		try
		{
			IdfProjectConfig projectInfo = CreateProjectInfo(model, state, configuration, _settings);
			ProjectInfo = projectInfo;
			UpdateSpiffsItems(projectInfo);

			// An existing EspIdfMainItem is reused when UpdateFilter accepts the new info. A false
			// or null result (root of another type) replaces the root.
			if ((RootNode as EspIdfMainItem)?.UpdateFilter(projectInfo) != true)
				RootNode = new EspIdfMainItem(this, projectInfo);

			try
			{
				// The check runs once per session at most in practice: its out argument can set
				// SuppressTestPrerequisiteChecks, which blocks later runs. Its errors are shown in
				// a dialog but do not abort the update.
				if (IsUnitTestMode && ProjectInfo != null && Options.AllowCheckingRequiredIDFPackages && !_settings.SuppressTestPrerequisiteChecks)
					EspIdfTestPrerequisites.Check(this, out _settings.SuppressTestPrerequisiteChecks);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}

			(RootNode as EspIdfMainItem)?.SetEspressifImage(!loadFailed);
			// The cast holds because the root was either accepted by UpdateFilter as an
			// EspIdfMainItem or just replaced with one.
			return (EspIdfMainItem)RootNode;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to build ESP-IDF-specific CMake target model");
			return base.UpdateTargetModel(model, loadFailed, state, configuration);
		}
	}

	/// <summary>
	/// Gives each SPIFFS image that has a build target and a spiffs.source property a folder node
	/// in the tree, then loads the contents of those nodes. Errors for one image are ignored, so
	/// the others still get nodes. Entries that only have a program target get no node.
	/// </summary>
	private void UpdateSpiffsItems(IdfProjectConfig projectInfo)
	{
		foreach (BuildProject spiffs in projectInfo.Projects.Values)
		{
			try
			{
				if (spiffs.Settings != null)
				{
					string sourceDir = PropertyExtensions.GetString(ModelBuilder.GetTargetProperties(spiffs.Settings).FindProperty("spiffs.source", true));
					if (sourceDir != null)
					{
						// The SPIFFS build target is a UTILITY target, so MatchesTarget passes it
						// straight to the base implementation.
						string targetDir = MatchesTarget(spiffs.Settings, null, false);
						spiffs.Node = new SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.ContainerNode(
							new FolderInfo(targetDir, PathKind.a).c(sourceDir), null, spiffs)
						{
							CollapsedIcon = CMakeImageIndex.File_Generic
						};
					}
				}
			}
			catch
			{
			}
		}

		try
		{
			// Each image folder's contents are read into its node; the SPIFFS item that shows it
			// follows through the node's ChildrenLoaded.
			foreach (var node in DataExtensions.WhereNotNullArray(projectInfo.Projects.Values.Select(p => p.Node)))
				RefreshNode<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>(node, false);
		}
		catch
		{
		}
	}

	/// <summary>
	/// Throws when the file is missing. CreateProjectInfo logs the failure and leaves FlasherArgs
	/// unset.
	/// </summary>
	internal static ESPIDFFlasherArgs ReadFlasherArgs(string buildDir)
	{
		string path = Path.Combine(buildDir, "flasher_args.json");
		if (!File.Exists(path))
			throw new Exception($@"Missing {path}");

		return (ESPIDFFlasherArgs)JsonSerialization.DeserializeValue(
			typeof(ESPIDFFlasherArgs), JsonReader.ParseDocument(File.ReadAllText(path)), false);
	}

	/// <summary>
	/// Two passes over model.Targets are needed. The first fills targetsByDirectory, so the second can
	/// attach a test subfolder (TestSubdirectory) to the component in its parent directory, wherever either
	/// appears in the list.
	/// </summary>
	private static IdfProjectConfig CreateProjectInfo(ProjectModel2 model, ProjectStateData state, CMakeConfiguration configuration, CMakeBuildSubsystemSettings.ESPIDFSettings settings)
	{
		// When IDF_PATH is absent, idfPath stays null. The StartsWith check below then throws for
		// every static library, is caught, and no library counts as an IDF component.
		string idfPath = configuration.EnvironmentVariables?.FirstOrDefault(x => x.VariableName == "IDF_PATH")?.Value;
		if (idfPath != null)
			idfPath = Path.GetFullPath(idfPath);

		IdfProjectConfig result = new IdfProjectConfig { BuildDirectory = configuration.BuildDirectory, SourceDirectory = configuration.SourceDirectory, IdfPath = idfPath };

		try
		{
			// If the description cannot be read, SdkConfigPath stays null, and the sdkconfig
			// parsing below is skipped.
			ESPIDFProjectDescription description = ParseProjectDescriptionFile(configuration.BuildDirectory);
			string configFile = description.config_file;
			// A relative config_file is resolved against configuration.SourceDirectory, not the build directory.
			if (!Path.IsPathRooted(configFile))
				configFile = Path.Combine(configuration.SourceDirectory, configFile);
			result.SdkConfigPath = Path.GetFullPath(configFile);
			result.Description = description;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to parse additional ESP-IDF project structures");
		}

		try
		{
			if (result.SdkConfigPath != null && File.Exists(result.SdkConfigPath))
			{
				result.SdkConfig = new SdkConfigFile(result.SdkConfigPath);
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to parse " + result.SdkConfigPath);
		}

		// The first EXECUTABLE target is taken as the primary one. Having none is fatal for the
		// whole info.
		result.ExecutableTarget = model.Targets.FirstOrDefault(t => t.RawModel.type == "EXECUTABLE") ?? throw new Exception("Failed to locate the primary target of the ESP-IDF project");
		result.UserComponents.Labels = (state as StringListSettings)?.Entries;

		// Keys are full paths compared case-insensitively. If two libraries share a directory, the
		// later one wins.
		var targetsByDirectory = new Dictionary<string, ProjectModel2.ProjectTarget>(StringComparer.InvariantCultureIgnoreCase);
		foreach (ProjectModel2.ProjectTarget target in model.Targets)
		{
			try
			{
				if (target.SourceDirectory != null && target.RawModel.type == "STATIC_LIBRARY")
				{
					string dir = Path.GetFullPath(target.SourceDirectory);
					targetsByDirectory[dir] = target;
					// A static library is marked testable when it has a test subfolder. It is also
					// marked enabled when its folder name is listed in the saved UniqueEntries.
					if (Directory.Exists(Path.Combine(dir, TestSubdirectory)))
					{
						GetHostState(target).Kind = HostState.HostStateKind.Configured;
						// Example: a saved entry "foo" enables the library whose folder is
						// …/components/foo.
						if ((state as StringListSettings)?.UniqueEntries?.Contains(Path.GetFileName(dir)) ?? false)
							GetHostState(target).Enabled = true;
					}
				}
			}
			catch
			{
			}

			try
			{
				if (target.RawModel.type == "UTILITY")
				{
					string ruleName = target.BuildRule?.Definition?.Name;
					if (ruleName == "spiffs_target")
					{
						string name = target.RawModel.name;
						RegexMatch match;
						// The first regex group is the image name. The build and program targets
						// of one SPIFFS image share a single entry in result.Projects, created on first
						// use.
						if ((match = AppHost.FrameworkCatalog.SdkManager.Rules.Value.SPIFFSBuildTarget.Match(name)).Success)
							DataExtensions.GetOrInsertNew(result.Projects, match.Groups[1].Value).Settings = target;
						else if ((match = AppHost.FrameworkCatalog.SdkManager.Rules.Value.SPIFFSProgramTarget.Match(name)).Success)
							DataExtensions.GetOrInsertNew(result.Projects, match.Groups[1].Value).ProgramTarget = target;
					}
				}
			}
			catch
			{
			}
		}

		try
		{
			// A failure here is only logged, leaving FlasherArgs unset; FillDebugInfo then has no
			// images to pass.
			result.FlasherArgs = ReadFlasherArgs(configuration.BuildDirectory);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to parse flasher args");
		}

		// Each non-executable target ends up in exactly one place. A static library whose folder
		// is named test and whose parent folder holds a known library is linked to that library.
		// Otherwise a library inside IDF_PATH goes to IdfComponents, the first library matching
		// IsMainComponent becomes MainComponent, and the rest go to UserComponents. Every other
		// kind of target goes to OtherTargets.
		foreach (ProjectModel2.ProjectTarget target in model.Targets)
		{
			if (target == result.ExecutableTarget)
				continue;

			if (target.RawModel.type == "STATIC_LIBRARY")
			{
				ProjectModel2.ProjectTarget parent = null;
				bool isInsideIdf;
				try
				{
					string dir = target.SourceDirectory;
					if (dir != null)
						dir = Path.GetFullPath(dir);
					if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(dir), TestSubdirectory) == 0)
						targetsByDirectory.TryGetValue(Path.GetDirectoryName(dir), out parent);
					// Example: idfPath C:\esp\idf (10 characters). C:\esp\idf\components\log
					// matches, because dir[10] is a separator. C:\esp\idf-x\a does not, because
					// dir[10] is '-'.
					isInsideIdf = dir.StartsWith(idfPath, StringComparison.InvariantCultureIgnoreCase)
						&& (dir.Length == idfPath.Length || idfPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || dir[idfPath.Length] == Path.DirectorySeparatorChar);
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to determine target type for " + target.FullPath);
					isInsideIdf = false;
				}

				if (isInsideIdf)
					GetHostState(target).IsIdfComponent = true;

				if (parent != null)
				{
					// The link is made both ways. The parent records the test library with false,
					// and the test library records its parent with true.
					GetHostState(parent).Link(target, false);
					GetHostState(target).Link(parent, true);
				}
				else if (isInsideIdf)
					result.IdfComponents.Targets.Add(target);
				else if (result.MainComponent == null && IsMainComponent(target.RawModel, settings))
					result.MainComponent = target;
				else
					result.UserComponents.Targets.Add(target);
			}
			else
				result.OtherTargets.Targets.Add(target);
		}

		// Without a configured or default main name, the first user component is promoted to main.
		// The project fails if there are no user components at all.
		if (result.MainComponent == null)
		{
			if (result.UserComponents.Targets.Count > 0)
			{
				result.MainComponent = result.UserComponents.Targets[0];
				result.UserComponents.Targets.RemoveAt(0);
			}
			else
				throw new Exception("Could not find any components outside the ESP-IDF folder");
		}

		return result;
	}

	/// <summary>
	/// Runs esptool.py from the IDF_PATH checkout with the configuration's Python, or one located
	/// for the IDF checkout. ReadPartition saves offset..offset+size to a chosen file; every other
	/// command writes a chosen file at offset. Cancelling the file dialog returns without running
	/// anything.
	/// </summary>
	public void ReadOrWritePartition(CommandId command, uint offset, uint size)
	{
		EnvironmentService cmakeSettings = Context?.GetSubsystem<EnvironmentService>(false);
		if (cmakeSettings == null)
			throw new Exception("Failed to locate CMake build subsystem");

		CMakeConfiguration configuration = cmakeSettings.CreateCommandContext(Context, ReportOptions.None);
		string esptool = Path.Combine(configuration.EnvironmentVariables.FirstOrDefault(x => x.VariableName == "IDF_PATH")?.Value ?? throw new Exception("Unknown ESP-IDF location"), "components/esptool_py/esptool/esptool.py");
		if (!File.Exists(esptool))
			throw new Exception("Missing " + esptool);

		PythonEnvironment python = configuration.SetupEnvironment ?? PythonLocator.Instance.FindEnvironment(new PythonClientSubsystem.IdfCheckoutSource(_settings.IDFCheckout)) ?? throw new Exception("Missing Python");

		if (command == CommandId.ReadPartition)
		{
			string fileName = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Save, "Save Partition Contents", "Binary Files|*.bin"));
			if (fileName == null)
				return;

			// Example: offset 36864 and size 24576 format as read_flash 0x9000 0x6000 "out.bin".
			// The process runs in the file's folder, so only the file name is passed.
			ProgramRunner.ExecuteAndCaptureOutput(python.PythonCommand(string.Format("\"{0}\" {1} read_flash 0x{2:x} 0x{3:x} \"{4}\"", esptool, EsptoolArguments, offset, size, Path.GetFileName(fileName)), Path.GetDirectoryName(fileName), null),
				"Reading memory", "Failed to read FLASH memory", default(HelpTopics.HelpTopic?));
			Dialogs2.ShowMessage("Partition contents saved to " + fileName);
			return;
		}

		string sourceFile = AppHost.GUIService.CommonDialogs.ShowFileDialog(new FileBrowseRequest(FileDialogType.Open, "Program Partition from File", "Binary Files|*.bin"));
		if (sourceFile == null)
			return;

		ProgramRunner.ExecuteAndCaptureOutput(python.PythonCommand(string.Format("\"{0}\" {1} write_flash 0x{2:x} \"{3}\"", esptool, EsptoolArguments, offset, Path.GetFileName(sourceFile)), Path.GetDirectoryName(sourceFile), null),
			"Programming memory", "Failed to program FLASH memory", default(HelpTopics.HelpTopic?));
		Dialogs2.ShowMessage("Partition contents programmed from " + sourceFile);
	}

	/// <summary>
	/// Each present option carries a leading space. Example: COMPort "COM3" and BaudRate "921600"
	/// give " --port COM3 --baud 921600". It is empty when neither is set.
	/// </summary>
	private string EsptoolArguments
	{
		get
		{
			StringBuilder result = new StringBuilder();
			if (!DataExtensions.IsNullOrEmpty(_settings.COMPort))
				result.Append(" --port " + Context.BuildEnv.ExpandVariables(_settings.COMPort));
			if (!DataExtensions.IsNullOrEmpty(_settings.BaudRate))
				result.Append(" --baud " + Context.BuildEnv.ExpandVariables(_settings.BaudRate));
			return result.ToString();
		}
	}

	/// <summary>
	/// A configured MainComponentName is the only accepted match when set. Only without one are the
	/// default names main, idf_component_main and libmain.a accepted.
	/// </summary>
	private static bool IsMainComponent(TargetBase target, CMakeBuildSubsystemSettings.ESPIDFSettings settings)
	{
		if (!string.IsNullOrEmpty(settings.MainComponentName))
			return target.name == settings.MainComponentName;

		return target.name == "main" || target.name == "idf_component_main" || target.nameOnDisk == "libmain.a";
	}

	/// <summary>
	/// Saving and reconfiguring reruns CreateProjectInfo, so the new name takes effect in the tree.
	/// </summary>
	public void SetMainComponent(string folderName)
	{
		_settings.MainComponentName = folderName;
		SaveSettings();
		Reconfigure();
	}

	public string ConvertToGdbSourcePath(string sourcePath)
	{
		return Context.CurrentSourceDirMapping.LocalSourcePathToGDBSourcePath(sourcePath, Context.BuildEnv, false);
	}

	/// <summary>
	/// Programming and erasing are offered only at project level, where item is null. The serial
	/// terminal also needs device terminal settings and the Custom edition. Unlisted commands are
	/// refused.
	/// </summary>
	public bool? CanExecuteCommand(ProjectTreeCommand command, CMakeTargetItem item)
	{
		switch (command)
		{
			case ProjectTreeCommand.ProgramFlash:
			case ProjectTreeCommand.EraseFlash:
				return item == null;
			case ProjectTreeCommand.OpenSmartTerminal:
			case ProjectTreeCommand.OpenComponentMakefile:
			case ProjectTreeCommand.LaunchMenuconfig:
			case ProjectTreeCommand.LaunchMonitor:
				return true;
			case ProjectTreeCommand.OpenSerialTerminal:
				return ProjectSettings.DeviceTerminalSettings != null && EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false);
			default:
				return false;
		}
	}

	/// <summary>
	/// Most commands run idf.py in a smart terminal with the port and baud options in front.
	/// ProgramFlash uses the raw terminal only when the settings ask for it; otherwise it builds
	/// the "flash" target through OnValue.
	/// </summary>
	public void ExecuteCommand(ProjectTreeCommand command, CMakeTargetItem item)
	{
		switch (command)
		{
			case ProjectTreeCommand.OpenSmartTerminal:
				OpenIdfTerminal(null).CurrentDirectory = new DocumentPath(Context.ProjectDirectory, null, default(bool?));
				break;
			case ProjectTreeCommand.LaunchMenuconfig:
				OpenIdfTerminal("menuconfig");
				break;
			case ProjectTreeCommand.LaunchMonitor:
				OpenIdfTerminal(EsptoolArguments + " monitor");
				break;
			case ProjectTreeCommand.ProgramFlash:
				if (_settings.UseRawTerminalForFLASHProgramming)
					OpenIdfTerminal(EsptoolArguments + " flash");
				else
					OnValue(true);
				break;
			case ProjectTreeCommand.EraseFlash:
				OpenIdfTerminal(EsptoolArguments + " erase-flash");
				break;
			case ProjectTreeCommand.OpenComponentMakefile:
				{
					IQueryBuilder queryBuilder = this.QueryBuilder;
					// Falls back to the main component when no item is given. If both are null,
					// the path becomes just "/CMakeLists.txt".
					ProjectModel2.ProjectTarget target = item?.Target ?? ProjectInfo?.MainComponent;
					queryBuilder.Append(GetBrowseSettings(target?.SourceDirectory + "/CMakeLists.txt").GetLocation(), false);
				}
				break;
			case ProjectTreeCommand.OpenSerialTerminal:
				Complete();
				break;
		}
	}

	/// <summary>
	/// Opens the smart terminal with the ESP-IDF environment. When arguments are given, it starts
	/// "idf.py -B &lt;build dir name&gt; &lt;arguments&gt;" in the project directory, using the
	/// first named environment among the CMake project artifacts. If no such environment exists,
	/// the terminal opens with no command started. With null arguments, nothing is started.
	/// </summary>
	private Model OpenIdfTerminal(string arguments = null)
	{
		CheckoutLocator idfProj = Context?.GetSubsystem<CheckoutLocator>(false);
		if (idfProj == null)
			throw new Exception("Failed to locate ESP-IDF project subsystem");

		EnvironmentService cmakeSettings = Context?.GetSubsystem<EnvironmentService>(false);
		if (cmakeSettings == null)
			throw new Exception("Failed to locate CMake build subsystem");

		EspIdfToolchain toolchain = idfProj.CreateEnvironment(Context, _settings.IDFCheckout, "sdkconfig", Context.BuildEnv.ExpandVariables(cmakeSettings.Settings.BinaryDirectory), false, "");

		var terminal = AppHost.ActionRunner.ActiveSession.OpenToolWindow(ToolWindowKind.SmartTerminal) as Model ??
					   throw new Exception("Failed to open smart terminal");

		if (arguments != null)
		{
			var artifacts = new List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact>();
			cmakeSettings.AddProjectArtifacts(Context, artifacts);
			var environment = artifacts.OfType<ProjectLevelSmartTerminalContext.NamedEnvironmentWithIcon>().FirstOrDefault();
			if (environment != null)
				terminal.StartCommand(new GardaTec.Terminal.TerminalProcessRequest("idf.py -B " + toolchain.BuildDirName + " " + arguments, new DocumentPath(Context.ProjectDirectory, null, default(bool?)), environment));
		}

		return terminal;
	}

	/// <summary>
	/// Source files compiled into the executable are matched against the main component instead.
	/// This throws when no main component is known.
	/// </summary>
	public override string MatchesTarget(ProjectModel2.ProjectTarget target, string sourceFile, bool forDwarfDebugInfo)
	{
		if (target == ProjectInfo?.ExecutableTarget)
			target = ProjectInfo.MainComponent ?? throw new Exception("Could not find main component for ESP-IDF project.");

		return base.MatchesTarget(target, sourceFile, forDwarfDebugInfo);
	}

	/// <summary>
	/// Looks the target up by its raw CMake name and throws if it is not in CodeModelTargets.
	/// </summary>
	private void BuildTargetByName(string component)
	{
		ProjectModel2.ProjectTarget target = CodeModelTargets.FirstOrDefault(t => t.RawModel.name == component);

		if (target == null)
			throw new Exception($"Failed to locate the '{component}' target");

		BuildTarget(target, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, true);
	}

	/// <summary>
	/// The value is ignored. Any call builds the "flash" target.
	/// </summary>
	public void OnValue(bool? value)
	{
		BuildTargetByName("flash");
	}

	/// <summary>
	/// Opens the serial terminal of the device, with the project's device terminal settings.
	/// </summary>
	public void Complete()
	{
		AppHost.ActionRunner.ActiveSession.OpenDeviceTerminal(ProjectSettings.DeviceTerminalSettings, ProjectSettings, null, null);
	}

	/// <summary>
	/// Entries that are the ESP-IDF root are swapped for its main component item, so the root
	/// itself never appears as a target node.
	/// </summary>
	public override CMakeTargetItem[] TargetNodes
	{
		get
		{
			CMakeTargetItem[] items = base.TargetNodes;
			for (int i = 0; i < items.Length; i++)
			{
				if (items[i] is EspIdfMainItem mainItem)
					items[i] = mainItem.MainComponentItem;
			}
			return items;
		}
	}

	/// <summary>
	/// The executable is never built directly. All other targets are decided by the base class.
	/// </summary>
	protected override bool IsBuildableTarget(ProjectModel2.ProjectTarget target)
	{
		if (target?.RawModel.type == "EXECUTABLE")
			return false;

		return base.IsBuildableTarget(target);
	}

	/// <summary>
	/// True only while the active configuration is one of the test configurations added by
	/// CreateConfigurations.
	/// </summary>
	public bool IsUnitTestMode => ActiveConfiguration is UnresolvedComponentTarget;

	/// <summary>
	/// Components are stored by their folder names. Nothing is saved or reconfigured when the
	/// selection did not change.
	/// </summary>
	public void UpdateTestComponents(ProjectModel2.ProjectTarget[] components, bool enable)
	{
		if (!ApplyUnitTestSelection(DataExtensions.ArraySelect(components, t => Path.GetFileName(t.SourceDirectory)), enable))
		{
			Dialogs2.ShowWarning("Could not find any test components to update");
			return;
		}

		SaveSettings();
		Reconfigure();
	}

	/// <summary>
	/// Change is detected by comparing lengths, and a null list counts as empty. Example: ["a","b"]
	/// with enable ["b","c"] becomes ["a","b","c"], so 2 to 3 gives true. Enabling ["a"] again
	/// leaves 2 and gives false.
	/// </summary>
	public bool ApplyUnitTestSelection(string[] components, bool enable)
	{
		CMakeBuildSubsystemSettings.ESPIDFSettings settings = _settings;
		int oldCount = settings.EnabledUnitTests?.Length ?? 0;

		if (enable)
			settings.EnabledUnitTests = DataExtensions.EnsureNotNull<string>(settings.EnabledUnitTests).Concat(components).Distinct().ToArray();
		else
			settings.EnabledUnitTests = DataExtensions.EnsureNotNull<string>(settings.EnabledUnitTests).Except(components).ToArray();

		return oldCount != settings.EnabledUnitTests.Length;
	}

	public EspIdfProject3 ModelBuilder => (EspIdfProject3)EditManager;

	/// <summary>
	/// Keeps the new item so OnBeforeStateApplied can refresh it after each configure run. A later
	/// call replaces it.
	/// </summary>
	internal AnalysisResult CreateOutputTracker(PartitionTableFile partitionTable)
	{
		return _partitionTableItem = new PartitionTableItem(this, partitionTable);
	}


	/// <summary>
	/// A configuration named after the test form of an existing configuration's name. Being active
	/// is what switches the project into unit-test mode.
	/// </summary>
	private class UnresolvedComponentTarget : BuildConfigurationBase
	{
		public UnresolvedComponentTarget(CMakeProject project, string path)
			: base(project, ConfigurationNames.GetTestConfigurationName(path), null)
		{
		}
	}

	/// <summary>
	/// The build's flasher_args.json: the images to program by their offsets (paths relative to
	/// the build directory) and the esptool write_flash options.
	/// </summary>
	public partial struct ESPIDFFlasherArgs
	{
		/// <summary>
		/// Keys are flash offsets and values are image paths relative to the build directory.
		/// </summary>
		public Dictionary<string, string> flash_files;
		public string[] write_flash_args;

		/// <summary>
		/// Produces flasher arguments as offset/path pairs followed by write_flash_args. With
		/// flash_files {"0x1000": "bootloader/bootloader.bin"} and buildDir C:\b, it yields
		/// "0x1000" followed by the file joined onto "C:/b". An empty path drops the whole entry.
		/// </summary>
		public string GetCommandLine(string buildDir)
		{
			// Pairs follow the dictionary's enumeration order. All tokens are joined by single
			// spaces without quoting, and write_flash_args are appended unchanged.
			return string.Join(" ",
				flash_files
					.EnsureNotNull().Where(kv => !string.IsNullOrEmpty(kv.Value)).SelectMany(
						kv => new[] {kv.Key, string.IsNullOrEmpty(kv.Value) ? "" : PathUtil2.Combine(buildDir.Replace('\\', '/'), kv.Value)}).Where(s =>
							s != "")
					.Concat(write_flash_args.EnsureNotNull())
					.ToArray());
		}
	}
}
