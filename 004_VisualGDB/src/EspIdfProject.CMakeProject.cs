/*
 * Adapts a generic CMake project to an ESP-IDF layout. Each project context change caches the
 * build directory, configuration hash and normalized IDF_PATH, and a save also writes that path to
 * a file. On a later build-info pass, the build directory is wiped if the current IDF_PATH no
 * longer matches that file. SelectTargetNode sorts CMake targets into the executable, SDK library
 * components, a main component and other components, and stores the result in CMakeModeSettings,
 * which ResolveComponent and the CMakeLists command read. Debug and build queries add flashing
 * arguments and serial-port environment variables, and the command handler dispatches flash,
 * sdkconfig, CMakeLists and terminal actions.
 */
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using VisualGDB.Core.VirtualLines;
using VisualGDB.ESPIDF;
using VisualGDB.ProjectEngine;

internal partial class EspIdfProject : CMakeProject, IProjectCommandHandler
{
	/// <summary>
	/// Starts the project as already configured with a fresh state store; the IDF settings passed
	/// in drive main-component detection, sdkconfig editing and the ESPPORT/ESPBAUD environment.
	/// </summary>
	public EspIdfProject(ProjectActivationBlock activationBlock, VisualGDBProjectSettings2 projectSettings, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.ESPIDFSettings idfSettings) : base(activationBlock, projectSettings)
	{
		espIdfSettings = idfSettings;
		stateStore = new ProjectStateStore();
		isConfigured = true;
	}

	protected override CMakeEditManager CreateCodeModelProvider()
	{
		return new EspIdfEditManager(this);
	}

	public class ESPIDFProjectDescription
	{
	}

	public class CachedProjectInfo
	{
		public string buildDirectory;
		public string configurationHash;
		public string idfPath;
	}

	/// <summary>
	/// Throws when the build directory lacks project_description.json instead of returning null;
	/// otherwise maps the parsed JSON onto the description type.
	/// </summary>
	public static ESPIDFProjectDescription LoadProjectDescription(string buildDir)
	{
		string descriptionFile = Path.Combine(buildDir, "project_description.json");
		if (!File.Exists(descriptionFile))
			throw new Exception($"{descriptionFile} doesn't exist.");

		return (ESPIDFProjectDescription)JsonObjectMapper.ToObject(typeof(ESPIDFProjectDescription), JsonParser.Parse(File.ReadAllText(descriptionFile)), false);
	}

	protected override void OnBuildInfoPrepared(CMakeBuildSubsystemEngine.ModelQueryInfo context, IMessageReceiver messageReceiver)
	{
		base.OnBuildInfoPrepared(context, messageReceiver);

		try
		{
			// The cached path file holds the IDF path written by OnProjectContextChanged on save;
			// comparing it with the current IDF_PATH detects a switched SDK checkout.
			string cachedPathFile = Path.Combine(context.buildDirectory, CachedPathFileName);
			// A missing property list or absent IDF_PATH leaves idfPath null, and the whole check
			// is skipped.
			string idfPath = context.customProperties?.FirstOrDefault(c => c.Key == "IDF_PATH").Value;
			if (idfPath != null)
				idfPath = Path.GetFullPath(idfPath);

			if (idfPath != null && File.Exists(cachedPathFile))
			{
				string expectedPath = File.ReadAllText(cachedPathFile).Trim();
				// The comparison ignores case, so C:\esp\idf and c:\ESP\IDF count as the same path
				// and keep the build directory; build directory strings of five characters or
				// fewer are never deleted.
				if (StringComparer.InvariantCultureIgnoreCase.Compare(idfPath, expectedPath) != 0 && context.buildDirectory.Length > 5)
				{
					messageReceiver?.PrintLine($"ESP-IDF path changed from {expectedPath} to {idfPath}. Deleting {context.buildDirectory}...", false, null);
					FileSystemUtils.EmergencyDeleteDirectoryTree(Path.GetFullPath(context.buildDirectory), 5);
				}
			}
		}
		catch (Exception ex)
		{
			// Failures are only logged, so an I/O or path error never stops the base build info
			// from being used.
			Log.Instance.HandleException(ex, "Failed to check the ESP-IDF project parameters consistency");
		}
	}

	protected override void FillDebugProjectInfo(IDELevelProjectInfoForDebugging info, ProjectQueryContext queryContext, TargetNode target)
	{
		base.FillDebugProjectInfo(info, queryContext, target);

		try
		{
			// Relies on CachedInfo set by OnProjectContextChanged; before that, the error is
			// logged and info keeps only the base fields.
			string buildDir = CachedInfo?.buildDirectory;
			if (buildDir == null)
				throw new Exception("Unable to determine CMake build directory");

			string flasherArgFile = Path.Combine(buildDir, "flasher_args.json");
			if (!File.Exists(flasherArgFile))
				throw new Exception($"Missing {flasherArgFile}");

			var flasherArgs = (ESPIDFFlasherArgs)JsonObjectMapper.ToObject(typeof(ESPIDFFlasherArgs), JsonParser.Parse(File.ReadAllText(flasherArgFile)), false);

			// Each flash_files entry becomes an offset followed by a POSIX path under the build
			// directory; an entry with an empty file name is dropped with its offset. For example
			// {"0x1000": "bootloader/bootloader.bin"} with build dir C:\b gives "0x1000
			// C:/b/bootloader/bootloader.bin", then write_flash_args are appended.
			var flashArgs = CMakeVariableTemplate.Parse(string.Join(" ", flasherArgs.flash_files.EnsureNotNull().Where(kv => !string.IsNullOrEmpty(kv.Value)).SelectMany(kv => new[] { kv.Key, string.IsNullOrEmpty(kv.Value) ? "" : PathUtils.CombinePosix(buildDir.Replace('\\', '/'), kv.Value) })
				.Where(s => s != "").Concat(flasherArgs.write_flash_args.EnsureNotNull()).ToArray()), "");
			// Builds the 'flash' make command run in the build directory with the toolchain
			// environment and expanded macros; it is the context in which the CMake variables in
			// the flash argument template get expanded.
			var cmakeEngine = ProjectContext?.GetOperatingSubsystem<CMakeBuildSubsystemEngine>(false) ?? throw new Exception("Failed to locate CMake build subsystem");
			var action = cmakeEngine.Settings.MakeCommandTemplate.Clone();
			action.AppendArguments("flash");
			action.WorkingDirectory = buildDir;
			action.Environment = ProjectContext?.Toolchain?.ComputedToolchain?.Environment;
			action = ProjectContext.MacroEngine.ExpandMacros(action, true);
			info.AdditionalEmbeddedVariables = flashArgs.ExpandCMakeVariables(ProjectContext ?? throw new Exception("Project context not set for ESP-IDF project"), action, true);
		}
		catch (Exception ex)
		{
			Log.Instance.HandleException(ex, "Failed to query ESP-IDF-specific CMake info");
		}
	}

	public ManagedToolchain Toolchain => ProjectContext?.Toolchain;

	protected override void FillBuildProjectInfo(IDELevelProjectInfoForBuilding info, ProjectQueryContext queryContext)
	{
		base.FillBuildProjectInfo(info, queryContext);
		// Only a non-empty COM port or baud rate becomes ESPPORT or ESPBAUD; with both unset the
		// record list is empty.
		if (info.CMakeInfo != null)
		{
			info.CMakeInfo.ShowMemoryUsageOutput = true;
			info.CMakeInfo.ExtraBuildEnvironment = new ModifiedEnvirionment()
			{
				Records = (new[]
				{
					new ModifiedEnvirionment.Record("ESPPORT", espIdfSettings.COMPort),
					new ModifiedEnvirionment.Record("ESPBAUD", espIdfSettings.BaudRate),
				}).Where(r => !string.IsNullOrEmpty(r.Value)).ToList()
			};
		}
	}

	protected override void OnProjectContextChanged(ProjectContextSnapshot projectContext, CMakeBuildSubsystemEngine.ModelQueryInfo modelQueryInfo, PersistentModelCacheOperation op)
	{
		base.OnProjectContextChanged(projectContext, modelQueryInfo, op);
		try
		{
			string idfPath = modelQueryInfo.customProperties?.FirstOrDefault(kv => kv.Key == "IDF_PATH").Value;
			if (idfPath != null)
				idfPath = Path.GetFullPath(idfPath);

			// CachedInfo is replaced on every context change whatever op is, so
			// FillDebugProjectInfo and SelectTargetNode see the latest build directory and IDF
			// path.
			CachedInfo = new CachedProjectInfo()
			{
				buildDirectory = modelQueryInfo.buildDirectory,
				configurationHash = modelQueryInfo.configurationHash,
				idfPath = idfPath,
			};
			// The path file is written only on a save, and only when both the IDF path and build
			// directory are known; OnBuildInfoPrepared reads it back.
			if (idfPath != null && modelQueryInfo.buildDirectory != null && op == PersistentModelCacheOperation.Save)
				File.WriteAllText(Path.Combine(modelQueryInfo.buildDirectory, CachedPathFileName), idfPath);
		}
		catch (Exception ex)
		{
			Log.Instance.HandleException(ex, "failed to save cached ESP-IDF CMake project info");
		}
	}

	public CachedProjectInfo CachedInfo
	{
		get { return cachedInfo; }
		private set { cachedInfo = value; }
	}

	/// <summary>
	/// Holds the component classification from the last successful SelectTargetNode; it stays null
	/// until then, and ResolveComponent and the CMakeLists command guard against that.
	/// </summary>
	public IDFProjectInfo CMakeModeSettings
	{
		get { return targetModel; }
		private set { targetModel = value; }
	}

	protected override TargetNode SelectTargetNode(CMakeModel cmakeModel, bool top, ModelQueryContext cbx)
	{
		try
		{
			IDFProjectInfo projectInfo = new IDFProjectInfo();
			// If no IDF path is cached, sdkDir is null, the prefix test below throws and is
			// caught, and every library is then treated as non-IDF.
			string sdkDir = CachedInfo?.idfPath;

			cmakeModel.Targets.ToArray();
			// The first EXECUTABLE target is the application; without one the method falls back to
			// the base target node.
			projectInfo.MainComponent = cmakeModel.Targets.FirstOrDefault(t => t.Definition.type == "EXECUTABLE") ?? throw new Exception("Failed to locate the primary target of the ESP-IDF project");
			if (cbx is IdfModelQueryContext context)
			{
				projectInfo.NonIDFComponents.ComputedIDFPath = context.IDFPath;
			}
			else
				projectInfo.NonIDFComponents.ComputedIDFPath = null;


			foreach (var tg in cmakeModel.Targets)
			{
				if (tg == projectInfo.MainComponent)
					continue;

				if (tg.Definition.type == "STATIC_LIBRARY")
				{
					bool isIDFComponent;
					try {
						string folder = tg.SourceDirectory;
						if (folder != null)
							folder = Path.GetFullPath(folder);
						// A folder counts as inside the SDK only at a path boundary: with sdkDir
						// C:\esp\idf, C:\esp\idf\components\log matches but C:\esp\idf2\app does
						// not, because the character after the prefix must be a separator unless
						// sdkDir already ends with one.
						isIDFComponent = folder.StartsWith(sdkDir, StringComparison.InvariantCultureIgnoreCase)
							&& (folder.Length == sdkDir.Length || sdkDir.EndsWith(Path.DirectorySeparatorChar.ToString()) || folder[sdkDir.Length] == Path.DirectorySeparatorChar);
					}
					catch (Exception ex)
					{
						Log.Instance.HandleException(ex, $"failed to determine target type for {tg.FullName}");
						isIDFComponent = false;
					}  

					
					// Order matters: SDK libraries are claimed first, then the first library
					// passing IsMainComponent becomes the alternative main component, and later
					// matches fall into NonIDFComponents.
					if (isIDFComponent)
						projectInfo.IDFComponents.Add(tg);
					else if (projectInfo.AlternativeMainComponent == null && IsMainComponent(tg.Definition))
						projectInfo.AlternativeMainComponent = tg;
					else
						projectInfo.NonIDFComponents.Add(tg);
				}
				else
				{
					// Targets that are neither the executable nor static libraries, such as
					// utility targets, go to Misc.
					projectInfo.Misc.Add(tg);
				}
			}

			// With no named main component, the first non-IDF library is promoted; for example, a
			// single project library 'app' becomes the main component and leaves NonIDFComponents
			// empty.
			if (projectInfo.AlternativeMainComponent == null)
			{
				if (projectInfo.NonIDFComponents.Targets.Count > 0)
				{
					projectInfo.AlternativeMainComponent = projectInfo.NonIDFComponents.Targets[0];
					projectInfo.NonIDFComponents.Targets.RemoveAt(0);
				}
				else
					throw new Exception("Could not find any components outside the ESP-IDF folder");
			}

			// Reuse the menu object when refreshing the information
			if ((modelQueryMenus as IDFTopLevelNode)?.TryAdaptFromEngine(projectInfo) != true)
				modelQueryMenus = new IDFTopLevelNode(this, projectInfo);
			
			this.CMakeModeSettings = projectInfo;
			(modelQueryMenus as IDFTopLevelNode)?.OrganizeComponentCategories(top);

			return (IDFTopLevelNode)modelQueryMenus;
		}
		catch (Exception ex)
		{
			Log.Instance.HandleException(ex, "Failed to build ESP-IDF-specific CMake target model");
			// On any failure the plain CMake target node is used, so the project still loads
			// without the ESP-IDF grouping.
			return base.SelectTargetNode(cmakeModel, top, cbx);
		}
	}

	bool IsMainComponent(TargetBase target)
	{
		// A configured MainComponentName replaces the built-in names; set to 'app', a target named
		// 'main' is no longer recognized.
		if (!string.IsNullOrEmpty(espIdfSettings.MainComponentName))
			return target.name == espIdfSettings.MainComponentName;

		return target.name == "main" || target.name == "idf_component_main"  || target.nameOnDisk == "libmain.a";
	}

	public void SetMainComponentName(string newMainComponentName)
	{
		espIdfSettings.MainComponentName = newMainComponentName;
		// Marks the CMake cache stale and reloads the structure so SelectTargetNode reclassifies
		// the targets using the new name.
		MarkCMakeCacheAsOutOfDate();
		LoadProjectStructure(false, false, 0);
	}

	public string ToGdbSourcePath(string localPath)
	{
		return ProjectContext.SystemEngine.LocalSourcePathToGDBSourcePath(localPath, ProjectContext.MacroEngine, false);
	}

	public bool? CanExecuteCommand(ProjectCommand command, TargetNode target)
	{
		switch (command)
		{
			case ProjectCommand.ProgramFlash:
				// Flashing is offered only when no target node is selected; commands not listed
				// here return false rather than null.
				return target == null;
			case ProjectCommand.EditSdkConfig:
				return true;
			case ProjectCommand.OpenCMakeLists:
				return true;
			case ProjectCommand.OpenTerminal:
				return _contextSnapshot.DeviceTerminalSettings != null && FeatureFlags.IsEnabled(FeatureFlags.Feature.DeviceTerminal, false);
		}
		return false;
	}

	public void ExecuteCommand(ProjectCommand command, TargetNode target)
	{
		switch (command)
		{
			case ProjectCommand.EditSdkConfig:
				var gui = ProjectContext?.GetGUIProvider<IGUIProviderForIDFProject>();
				if (gui == null)
					throw new Exception("Failed to locate ESP-IDF project subsystem");

				var cmake = ProjectContext?.GetOperatingSubsystem<CMakeBuildSubsystemEngine>(false);
				if (cmake == null)
					throw new Exception("Failed to locate CMake build subsystem");

				var editor = gui.EditComponentSettings(ProjectContext, espIdfSettings.IDFCheckout, "sdkconfig", ProjectContext.MacroEngine.ExpandMacrosInString(cmake.Settings.BinaryDirectory), false, "");
				editor.Show(null);
				break;
			case ProjectCommand.ProgramFlash:
				FlashTarget(true);
				break;
			case ProjectCommand.OpenCMakeLists:
				// Without a selected node, this opens CMakeLists.txt of the main component from
				// the last classification.
				var component = target?.Target ?? CMakeModeSettings?.AlternativeMainComponent;
				ProjectTree.OpenFile(LocateFile(component?.SourceDirectory + "/CMakeLists.txt").ToFileLocation(), false);
				break;
			case ProjectCommand.OpenTerminal:
				OpenDeviceTerminal();
				break;
		}
	}

	public override string ResolveComponent(BuildTarget target, string path, bool flag)
	{
		// Lookups for the executable target are redirected to the main library component chosen by
		// SelectTargetNode; it throws if none was found.
		if (target == CMakeModeSettings?.MainComponent)
			target = CMakeModeSettings.AlternativeMainComponent ?? throw new Exception("Could not find main component for ESP-IDF project.");

		return base.ResolveComponent(target, path, flag);
	}

	public void ResetProject()
	{
		ProjectTree.SelectNode(null);
		// Skips reloading while a refresh is already running, so repeated resets don't start
		// overlapping loads.
		if (!EditManager.IsRefreshing)
		{
			EditManager.BeginRefresh();
			LoadProjectStructure(false, false, 0);
		}
	}

	public void FlashTarget(bool? userInitiated)
	{
		// Looks up the 'flash' target in the last file API reply and requests a build of it; it
		// throws when no query has run or the target is absent.
		var flashTarget = FileApiReply.LastQuery?.Targets?.FirstOrDefault(t => t.Definition.name == "flash");
		if (flashTarget == null)
			throw new Exception("Failed to locate the 'flash' target");

		RaiseBuildRequested(flashTarget, VirtualProjectBuildType.Build, false, true);
	}

	public override TargetNode[] TargetNodes
	{
		get
		{
			var rs = base.TargetNodes;
			// Each IDF top-level node in the array from the base property is swapped for its
			// BaseTLA, so callers get the underlying node.
			for (int i = 0; i < rs.Length; i++)
				if (rs[i] is IDFTopLevelNode tla)
					rs[i] = tla.BaseTLA;
			return rs;
		}
	}

	protected override bool IsNonUtilityTarget(BuildTarget a)
	{
		// An EXECUTABLE target always counts as a utility target here; other target types defer to
		// the base rule.
		if (a?.Definition.type == "EXECUTABLE")
			return false;
		return base.IsNonUtilityTarget(a);
	}
}
