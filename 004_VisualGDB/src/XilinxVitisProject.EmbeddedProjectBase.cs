/*
 * Models a Xilinx Vitis workspace as a project: it parses the workspace, drives the XSCT tool, and
 * feeds build, debug and code-model services. RebuildProject is the central refresh path. It
 * disposes the old parser and launch context and creates a new build log and LaunchContext. It
 * then launches XSCT if none is running and starts an asynchronous VitisWorkspaceParser, whose
 * Completed handler calls OnWorkspaceLoaded on the UI thread. OnWorkspaceLoaded stores the
 * workspace and rebuilds the document, app list, startup app and code-model source. The Xsct
 * property stays null until RebuildProject has launched a session, and FillProjectInfo turns the
 * selected configuration and startup app into the info objects used for building, debugging and
 * property editing.
 */
using BSPEngine;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF.Dialogs;
using Dravidor.ProjectSystems.BaseTypes;
using ZalmeZa.Building;
using ZalmeZa.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Debugger;
using static CppProjectEngine.Interfaces.DiscoveredHeaderDirectoryAddContext;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;

internal partial class XilinxVitisProject : EmbeddedProjectBase, IXilinxAppRuntimeInformationProvider, IIDEProjectWithExplicitConfigurations, IDisposable, ISourceControlQuickStatusProvider, IStartupFilePathInformation, IProjectWithCodingAssistanceSupport, CppProjectEngine.Interfaces.IAdvancedProjectWithHeaderDiscoverySupport, CppProjectEngine.Interfaces.IBuildSettingsAccesor, CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTipProvider
{
	/// <summary>
	/// Integration host; only its IntegrationContext is read, through ProjectSource.
	/// </summary>
	readonly VitisQtIntegration _ide;
	/// <summary>
	/// Null when no backend is available; reset when RebuildProject gets the ReloadServices flag,
	/// and passed to every new workspace parser.
	/// </summary>
	VitisServices _vitisServices;
	readonly XilinxVitisProjectSubsystemSettings _VitisSettings;
	Toolchains ToolchainManagement;
	/// <summary>
	/// Assigned only in RebuildProject, which reuses an existing session unless RestartXsct is
	/// requested. Disposed on restart and in Dispose.
	/// </summary>
	XsctSession _xsct;
	Type _projectTypeOverride;
	XilinxAppEntry _startupApp;
	/// <summary>
	/// Non-library app entries from the last loaded document; null before the first successful
	/// load, which AddTreeNodes treats as empty.
	/// </summary>
	XilinxAppEntry[] _apps;
	/// <summary>
	/// Replaced on every successful workspace load; until then GetSourceFilesWithExtension returns
	/// an empty array.
	/// </summary>
	CodeModelSource _codeModelSource;
	EmbeddedProjectBase.HeaderDiscoveryTip _headerDiscoveryTip;
	VitisWorkspaceParser _workspaceParser;
	ParsedVitisWorkspace _workspace;
	/// <summary>
	/// Null until SetSelectedConfiguration is called; compared by reference there, so only a
	/// different option object triggers a rebuild.
	/// </summary>
	BuildConfigurationOption _selectedConfiguration;

	/// <summary>
	/// Throws when the settings are not Vitis settings. It makes sure the project has a non-empty
	/// GUID and builds the Debug/Release option list. It does not parse the workspace; that waits
	/// for RebuildProject.
	/// </summary>
	public XilinxVitisProject(VitisQtIntegration ide, VisualGDBProjectSettings2 projectSettings) : base(projectSettings)
	{
		_ide = ide;
		_vitisServices = DebugLog.Instance.Backend?.GetVitisServices(RemoteTarget.Local, true);
		_VitisSettings = ProjectSettings.Project as XilinxVitisProjectSubsystemSettings ?? throw new Exception(ProjectSettings.SavedFileName + " is not an Xilinx Vitis-based project");
		ToolchainManagement = new Toolchains(this);
		ProjectDocument = new PlaceholderProjectDocument(this);
		// A missing mode-settings object or an empty GUID both lead to a fresh GUID, which is
		// saved at once so later loads see the same value.
		if (_VitisSettings.ProjectModeSettings?.ProjectGUID is not (Guid gx) || gx == Guid.Empty)
		{
			(_VitisSettings.ProjectModeSettings ??= new()).ProjectGUID = Guid.NewGuid();
			ProjectSettings.SaveOrThrow();
		}
		// Without saved configurations there are two options, Debug and Release, both with a null
		// configuration, so their PlatformName falls back to "VisualGDB".
		if (ProjectSettings.Configurations.IsNullOrEmpty())
		{
			AvailableConfigurations = CreateConfigurationList(new BuildConfigurationOption(true, null), new BuildConfigurationOption(false, null));
		}
		else
		{
			// Each saved configuration yields a Debug and a Release option, so two saved
			// configurations produce four entries in order Debug, Release, Debug, Release.
			AvailableConfigurations = CreateConfigurationList(ProjectSettings.Configurations.SelectMany(cx => new[] { new BuildConfigurationOption(true, cx), new BuildConfigurationOption(false, cx) }).ToArray());
		}
	}

	public XsctSession Xsct
	{
		get
		{
			return _xsct;
		}
	}

	/// <summary>
	/// In Eclipse-variable mode, paths that already start with "${" or are absolute only get
	/// forward slashes, and other paths are wrapped by the rule's format string. Otherwise the
	/// rule's regex unwraps such a path to its first capture group, and paths that do not match
	/// come back unchanged.
	/// </summary>
	public static string MakeVitisRelative(string path, bool asEclipseVariable)
	{
		if (asEclipseVariable)
		{
			if (path.StartsWith("${") || PathTools.IsAbsolutePath(path))
				return path.Replace('\\', '/');
			else
				return string.Format(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules.Instance.EclipseRelativePathFormat, path.Replace('\\', '/'));
		}
		else
		{
			var match = VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxRules.Instance.EclipseRelativePath.Match(path);
			if (match.Success)
				return match.Groups[1].Value;
			return path;
		}
	}

	/// <summary>
	/// A null path opens a file dialog; cancelling returns without touching settings. The CPU's
	/// toolchain comes from the domain BSP when present, otherwise from the CPU-name rules.
	/// Afterwards the settings are saved and the UI is rebuilt from the already parsed workspace,
	/// with no reparse.
	/// </summary>
	public void RegisterExternalApp(string path, string platformName, VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain domain)
	{
		if (path == null)
		{
			path = DebugLog.Shell.CommonDialogs.ShowFileDialog(new FileBrowseRequest()
			{
				Title = "Import an external Xilinx app",
				Filter = "ELF files|*.elf|All Files|*.*",
				Type = FileDialogType.Open
			});
			if (path == null)
				return;
		}
		_VitisSettings.ExternalApplications.Add(new ExternallyBuiltXilinxApplication()
		{
			RelativePath = PathTools.MakeProjectRelativePath(ProjectLocation.PrimaryDirectory, path, false),
			PlatformName = platformName,
			CPUName = domain.CPUName,
			ToolchainTarget = domain.BSP?.ToolchainTarget ?? FindToolchainForCPU(domain.CPUName)
		});
		OnProjectSettingsChanged();
		ScheduleWorkspaceLoad();
	}

	/// <summary>
	/// Uses the first CPU rule whose regex matches the CPU name, so rule order decides between
	/// overlapping patterns.
	/// </summary>
	string FindToolchainForCPU(string cpuName)
	{
		var desc = XilinxRules.Instance.CPURules.FirstOrDefault(r => r.Regex.IsMatch(cpuName));
		return desc.ToolchainTarget;
	}

	/// <summary>
	/// Matches on RelativePath, so every entry with the same path is removed, not just the given
	/// instance.
	/// </summary>
	public void RemoveApp(ExternallyBuiltXilinxApplication app)
	{
		_VitisSettings.ExternalApplications.RemoveAll(a => a.RelativePath == app.RelativePath);
		OnProjectSettingsChanged();
		ScheduleWorkspaceLoad();
	}

	/// <summary>
	/// Needs Xsct to have been launched by RebuildProject. Each platform is handled on its own: a
	/// failure is logged and the loop moves on to the next platform. Nothing happens when no
	/// workspace has been parsed yet.
	/// </summary>
	public void StartXsctAndRegisterTargetPlatforms(EventWaitHandle readyEvent = null)
	{
		var workspace = Workspace;
		if (workspace != null)
		{
			foreach (var plk in workspace.Platforms)
			{
				try
				{
					string xpfm = null;
					string exportRoot = null;
					// The export folder sits next to the platform file; for a platform file in
					// C:/ws/plat the folder checked is C:/ws/plat/export.
					var export = Path.Combine(Path.GetDirectoryName(plk.PlatformFile), "export");
					if (Directory.Exists(export))
					{
						exportRoot = Path.Combine(export, plk.Name);
						// Prefers export/<platform name> and falls back to the first subdirectory
						// of export when that name is absent.
						if (!Directory.Exists(exportRoot))
							exportRoot = Directory.GetDirectories(export).FirstOrDefault();
						if (Directory.Exists(exportRoot))
							xpfm = Directory.GetFiles(exportRoot, "*.xpfm").FirstOrDefault();
					}

					// An existing .xpfm means the platform was already generated, so only the
					// repository registration below runs.
					if (xpfm != null && File.Exists(xpfm))
						Logger.Instance.WriteLine("Found " + xpfm + " for " + plk.Name + ". Skipping rebuild.");
					else
					{
						Logger.Instance.WriteLine("Could not find any .xpfm files in " + exportRoot + ". Doing a quick platform regeneration.");

						// If activation throws, the platform file is imported and activation is
						// retried once; a second failure reaches the outer catch.
						try
						{
							Xsct.ActivatePlatform(plk.Name);
						}
						catch
						{
							Xsct.ImportPlatform(plk.PlatformFile);
							Xsct.ActivatePlatform(plk.Name);
						}

						// Quick generation; readyEvent is handed through so XSCT can signal
						// progress to InitializeXsct's caller.
						Xsct.GeneratePlatform(readyEvent, XsctSession.PlatformGenerationMode.Quick);
					}
					// Runs whether or not generation was needed, but only when an export directory
					// path was determined.
					if (exportRoot != null)
						Xsct.RegisterPlatformRepository(exportRoot, readyEvent);
				}
				catch (Exception ex)
				{
					Logger.Instance.LogHandledException(ex, "failed to register " + plk.Name + " with XSCT");
				}
			}
		}
	}

	public XilinxVitisProjectModeSettings ModeSettings
	{
		get => _VitisSettings.ProjectModeSettings;
	}

	public Guid ProjectGuid
	{
		get => _VitisSettings.ProjectModeSettings.ProjectGUID;
	}

	public Type[] ExtraSerializedTypes
	{
		get => new[] { typeof(XilinxDebugSettingsExtension), typeof(XilinxBuildSettingsExtension) };
	}

	public IIntegrationContext ProjectSource
	{
		get => _ide.IntegrationContext;
	}

	public virtual Type ProjectTypeOverride { get => _projectTypeOverride; protected set => _projectTypeOverride = value; }

	/// <summary>
	/// Both primary and secondary directories are the launch context's project directory, or the
	/// project file's directory before any context exists.
	/// </summary>
	public override BaseDirectoryInfo ProjectLocation
	{
		get
		{
			var rootBase = CurrentLaunchContext?.ProjectDirectory ?? Path.GetDirectoryName(ProjectFilePath);

			return new BaseDirectoryInfo(rootBase, rootBase, false);
		}
	}

	internal IXilinxDebugContext CreateDebugContext()
	{
		return new ProjectDebugContext(this);
	}

	public override IBuildConfiguration SelectedConfiguration
	{
		get
		{
			return _selectedConfiguration;
		}
	}

	public override SccInformation SourceControlInfo
	{
		get
		{
			return (ProjectSettings.Project as XilinxVitisProjectSubsystemSettings)?.SourceControl;
		}
		set
		{
			if (ProjectSettings.Project is XilinxVitisProjectSubsystemSettings s)
				s.SourceControl = value;
			OnProjectSettingsChanged();
		}
	}

	/// <summary>
	/// Returns false when there is no parsed workspace, no Vitis installation for the version hint,
	/// or no launch context. Any exception is logged and also yields false.
	/// </summary>
	public bool IsBuildUpToDate(bool quickCheck, IBuildConfiguration configuration)
	{
		try
		{
			var vitis = VitisInstallation.TryFind(_VitisSettings.VitisVersionHint);
			var context = CurrentLaunchContext;
			if (Workspace == null || vitis == null || context == null)
				return false;

			// The project file's write time is the reference: artifacts older than it count as
			// outdated, unless the build settings turn that invalidation off.
			var xsl = File.GetLastWriteTime(ProjectFilePath);
			var nxOptions = context.Settings.Build as XilinxVitisBuildSubsystemSettings;
			if (nxOptions != null && !nxOptions.InvalidateTargetsWhenSettingsChanged)
				xsl = DateTime.MinValue;

			// Stops at the first artifact that is not UpToDate and logs its file path and reason.
			foreach (var target in Workspace.GetAllArtifacts(vitis))
			{
				if (ArtifactChecker.GetStatus(context, target, xsl, out var reason) != ArtifactStatus.UpToDate)
				{
					Logger.Instance.WriteLine(target.FilePath + " is outdated due to " + reason);
					return false;
				}
			}

			return true;
		}
		catch (Exception ex)
		{
			Logger.Instance.LogHandledException(ex, "failed to perform a quick up-to-date check");
		}
		return false;
	}

	/// <summary>
	/// Options that are not BuildConfigurationOption become null. Any change restarts XSCT and
	/// reparses the workspace.
	/// </summary>
	public void SetSelectedConfiguration(IBuildConfiguration selectedConfiguration)
	{
		var configuration = selectedConfiguration as BuildConfigurationOption;
		if (_selectedConfiguration == configuration)
			return;
		_selectedConfiguration = configuration;
		RebuildProject(RefreshKind.RestartXsct);
	}

	public bool CanSelectConfiguration(IBuildConfiguration configuration)
	{
		return true;
	}

	/// <summary>
	/// Only non-default sessions are supported. The session uses the selected configuration and
	/// startup app through GetIdeInfoForDebugging.
	/// </summary>
	public void StartGdbSession(IBuildConfiguration configuration, bool useByDefault)
	{
		if (useByDefault)
			throw new NotSupportedException();

		var options = new GDBSessionLaunchOptions()
		{
			MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings.SavedFileName),
			ProjectInfo = GetIdeInfoForDebugging()
		};
		DebugLog.Instance.Backend.StartDebugSession(options, false);
	}

	/// <summary>
	/// Platform registration runs in the background; the current session is returned right away
	/// without waiting on readyEvent. The event is passed into registration and is also set by the
	/// callback given to RunInBackground.
	/// </summary>
	public XsctSession InitializeXsct()
	{
		var readyEvent = new ManualResetEvent(false);
		DebugLog.RunInBackground(() => StartXsctAndRegisterTargetPlatforms(readyEvent), "Initializing XSCT", "VisualGDB is launching the XSCT tool that is used to manage Xilinx projects...", true, () => readyEvent.Set());
		return Xsct;
	}

	public void ReceiveMessage(string message)
	{
	}

	public void ExecuteCommand(string command, bool waitForCompletion)
	{
		RunCommand(command, waitForCompletion);
	}

	/// <summary>
	/// Moves the startup flag: the old entry is cleared before the new one is set, and null is
	/// allowed on either side.
	/// </summary>
	public XilinxAppEntry StartupAppProperty
	{
		get
		{
			return _startupApp;
		}
		set
		{
			Logger.Instance.WriteLine("Xilinx startup app changed to " + value?.Name);
			_startupApp?.SetIsStartupApp(false);
			_startupApp = value;
			_startupApp?.SetIsStartupApp(true);
		}
	}

	/// <summary>
	/// Shared by the building, debugging and property-editing paths. It fills configuration names,
	/// solution file, target path, linker script, the Vitis-specific info object and extra
	/// variables. A null app means the current startup app.
	/// </summary>
	protected void FillProjectInfo(IBuildConfiguration configurationDescriptor, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding info, XilinxAppEntry app = null)
	{
		info.ConfigurationNameOverride = configurationDescriptor?.ConfigurationName;
		info.ExplicitPlatformName = configurationDescriptor?.PlatformName;

		// The solution lookup may throw; the failure is ignored and SolutionFile is left unset.
		try
		{
			info.SolutionFile = Solution.FileName;
		}
		catch
		{
		}

		Logger.Instance.WriteLine("Requested target: " + app?.Name + ", startup app: " + StartupAppProperty?.Name);

		if (app == null)
			app = StartupAppProperty;

		var targetPath = app?.Artifacts.LinkedBinaryPath;
		Logger.Instance.WriteLine("Main target path: " + targetPath);

		if (targetPath != null)
			info.TargetPath = targetPath.Replace('\\', '/');

		// Without any app, the default LinkerScriptInfo is used.
		info.KnownLinkerScript = app != null ? app.LinkerScript : default(LinkerScriptInfo);

		var info1 = new VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisProjectIDEInfo();
		{
			info1.Workspace = Workspace;
			info1.Project = this;
			info1.ProjectFilePath = ProjectFilePath;
			info1.VitisVersion = _VitisSettings.VitisVersionHint;
		}

		// Toolchain fields are filled only when the app resolves a target and the installation
		// finds a toolchain with a root directory. A prefix P is stored as "P-".
		string toolchainTarget = app?.GetToolchainTarget(Workspace);
		if (toolchainTarget != null)
		{
			var toolchain = VitisInstallation.TryFind(_VitisSettings.VitisVersionHint)?.FindToolchain(toolchainTarget) ?? default(VitisInstallation.ToolchainInfo);
			if (toolchain.RootDirectory != null)
			{
				info1.ToolchainBinaryDir = toolchain.BinaryDirectory;
				info1.ToolchainPrefix = toolchain.TargetPrefix + "-";
			}
		}

		var vitis = VitisInstallation.TryFind(_VitisSettings.VitisVersionHint);

		// VITIS_ROOT is set first, so the app's ExportVariables can add to it or overwrite it.
		Dictionary<string, string> shellDerivedVariables = new Dictionary<string, string>();
		if (vitis != null && vitis.Layout.RootDirectory != null)
			shellDerivedVariables["VITIS_ROOT"] = vitis.Layout.RootDirectory.Replace('\\', '/');

		if (app != null)
			app.ExportVariables(Workspace, shellDerivedVariables);
		info.ProjectSpecificInfo = info1;

		info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(shellDerivedVariables);
	}

	/// <summary>
	/// Null, empty and rooted paths are left as they are; relative ones are joined to the project
	/// file's directory.
	/// </summary>
	public void ResolveAgainstProjectDir(ref string path)
	{
		if (!string.IsNullOrEmpty(path) && !Path.IsPathRooted(path))
			path = Path.Combine(Path.GetDirectoryName(ProjectFilePath), path);
	}

	/// <summary>
	/// The bitstream setting wins. Otherwise the platform's XSA path with a .bit extension is used,
	/// for example design.xsa gives design.bit.
	/// </summary>
	public void ShowProgramFpgaDialog(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedPlatform platform)
	{
		var file = _VitisSettings.BitstreamFile;
		if (string.IsNullOrEmpty(file) && !string.IsNullOrEmpty(platform.XSAFile))
			file = Path.ChangeExtension(platform.XSAFile, ".bit");

		ResolveAgainstProjectDir(ref file);

		// Holding Shift programs at once with no dialog and without saving the chosen path.
		if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
			ProgramFpga(file);
		else
			GenericOKCancelWindow.Run(new ProgramFPGAControl(this, file), 1200);
	}

	/// <summary>
	/// Throws when the file is missing or when the debug method has no configuration. With
	/// persistChanges the path is saved relative to the project file's directory before
	/// programming.
	/// </summary>
	internal void ProgramFpga(string path, bool persistChanges = false)
	{
		if (!File.Exists(path))
			throw new FileNotFoundException("Missing " + path);

		if (persistChanges)
		{
			_VitisSettings.BitstreamFile = PathTools.MakeProjectRelativePath(Path.GetDirectoryName(ProjectFilePath), path, false);
			OnProjectSettingsChanged();
		}

		var xsct = Xsct;
		var configuration = (ProjectSettings.Debug as EmbeddedDebugSubsystemSettings).DebugMethod.Configuration ?? throw new Exception("Missing debug method configuration");

		var details = XmlTools.LoadObject<XilinxDebugSettings>(configuration);

		DebugLog.Instance.PerformSynchronousActionForFiniteOperation(
			new ItemizedAction<int>((o) =>
			{
				// Programming happens inside the programmer scope, so the scope is disposed even
				// if ProgramFPGA throws.
				using (new XilinxFpgaProgrammingAction.XilinxProgrammerScope(xsct, o))
				{
					o.ReportTaskProgress(-1, -1, null);
					XilinxFpgaProgrammingAction.ProgramFPGA(xsct, path, details);
				}
				return 0;
			}),
			"Programming FPGA",
			default(ProgressWindowOptions),
			new[] { "Programming FPGA..." });
	}

	/// <summary>
	/// An incomplete descriptor throws before any work starts. After regeneration the workspace is
	/// reparsed but the XSCT session is kept.
	/// </summary>
	public void RegenerateBsp(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.Domain domain)
	{
		var desc = domain.MakeDescriptor();
		if (!desc.IsComplete)
			throw new Exception("Incomplete domain descriptor");

		DebugLog.Instance.PerformSynchronousActionForFiniteOperation(
			new ItemizedAction<int>((o) =>
			{
				o.ReportTaskProgress(-1, -1, null);
				using (var s = Xsct.Bsp.Open(desc))
					s.Regenerate(o, true);

				return 0;
			}),
			"Regenerating BSP", default(ProgressWindowOptions),
			new[] { "Loading BSP...", "Regenerating BSP..." });

		RebuildProject(RefreshKind.Default);
	}

	public void RegenerateBspForPlatform(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedPlatform platform)
	{
		// Only domains with a BSP root count. The query is lazy and is evaluated once for the
		// progress titles and again inside the action.
		var relevantDomains = platform.DomainGroups.EnsureNotNull().SelectMany(s => s.Domains).Where(d => d.BSP?.Root != null);

		DebugLog.Instance.PerformSynchronousActionForFiniteOperation(
			new ItemizedAction<int>((o) =>
			{
				o.ReportTaskProgress(-1, -1, null);
				foreach (var desc in relevantDomains)
				{
					var descr = desc.MakeDescriptor();
					// Incomplete domains report a failed completion instead of regenerating, so
					// each title still gets exactly one result.
					if (!descr.IsComplete)
						o.ReportTaskCompletion(false);
					else
					{
						using (var s = Xsct.Bsp.Open(descr))
							s.Regenerate(o, false);
					}
				}

				return 0;
			}),
			"Regenerating BSP", default(ProgressWindowOptions),
			relevantDomains.ArraySelect(d => "Regenerating " + d.Name + "..."));
		RebuildProject(RefreshKind.Default);
	}

	/// <summary>
	/// The window runs on the current XSCT session; the workspace is reparsed afterwards.
	/// </summary>
	public void ShowBspConfigurator(Func<ISelectableXilinxBSPScope[]> builder)
	{
		InitializeXsct();
		XilinxBSPConfigurationWindow.Run(builder);
		RebuildProject(RefreshKind.Default);
	}

	public override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetIdeInfoForDebugging()
	{
		var info = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging();
		FillProjectInfo(_selectedConfiguration, info, null);
		return info;
	}

	public override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing GetIdeInfoForPropertyEditing(IBuildConfiguration descriptor = null)
	{
		var info = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing();
		// Uses the given descriptor, then the selected configuration, then the first available
		// option; FillProjectInfo copes if all are null.
		var configurationDescriptor = descriptor ?? _selectedConfiguration ?? AvailableConfigurations?.Items?.FirstOrDefault();
		Logger.Instance.WriteLine($"Collecting IDE-level information for {configurationDescriptor?.ConfigurationName}...");
		FillProjectInfo(configurationDescriptor, info, null);
		return info;
	}

	public override BuildLogPreparationDescriptor CreateProjectSnapshot()
	{
		return new BuildLogPreparationDescriptor(
			ProjectSettings, null,
			GetIdeInfoForPropertyEditing(null),
			false, null, ContextFlags.Default, null);
	}

	public override string[] GetSourceFilesWithExtension(string extension)
	{
		HashSet<string> files = new HashSet<string>();
		_codeModelSource?.CollectFilesWithExtension(files, extension);
		return files.ToArray();
	}

	/// <summary>
	/// No rebuild while the project is still loading; in every other state XSCT is restarted and
	/// the workspace reparsed.
	/// </summary>
	public override void OnBuildStateChanged(EmbeddedProjectBase.BuildState state)
	{
		if (LoadStatus.State != ProjectLoadState.Loading)
			RebuildProject(RefreshKind.RestartXsct);
	}

	public override void ReleaseProjectResources()
	{
		DisposeHelper.DisposeAndReset(ref _workspaceParser);
	}

	void IProjectWithCodingAssistanceSupport.RequestProjectDocumentRefresh()
	{
		RebuildProject(RefreshKind.RestartXsct);
	}

	/// <summary>
	/// Flags combine. ReloadServices resets the Vitis services and RestartXsct replaces the XSCT
	/// session. RegenerateBsp, in this method, only makes the build log request silent. Parsing
	/// runs asynchronously and ends in OnWorkspaceLoaded.
	/// </summary>
	public void RebuildProject(RefreshKind kind = RefreshKind.Default)
	{
		try
		{
			if ((kind & RefreshKind.ReloadServices) != 0)
				_vitisServices?.Reset();

			DisposeHelper.DisposeAndReset(ref _workspaceParser);
			// The old context is disposed before the new one is built, and the new context
			// captures the current selected configuration through GetIdeInfoForBuilding.
			DisposeHelper.DisposeAndReset(ref CurrentLaunchContext);

			var request = BuildLogRequestFactory.Create(AdvancedBuildLogSinkRequestType.Configure, ProjectSettings, ProjectFilePath);
			if ((kind & RefreshKind.RegenerateBsp) != 0)
				request.Flags |= BuildLogRequestFlags.Silent;

			var buildLog = DebugLog.Instance.Backend.CreateBuildLog(request);
			CurrentLaunchContext = new LaunchContext(ProjectSettings, DebugLog.Instance.ToolchainManager, buildLog?.Sink, LaunchContext.ContextKind.Configure, ContextFlags.Default, GetIdeInfoForBuilding(_selectedConfiguration, null), null, null);

			string xsctLog = null;
			if (_VitisSettings.LogXSCTCommunication)
				xsctLog = Path.Combine(Path.GetDirectoryName(ProjectFilePath), "XSCT.log");

			if ((kind & RefreshKind.RestartXsct) != 0)
				DisposeHelper.DisposeAndReset(ref _xsct);

			// XSCT's working directory is a XSCT subfolder of the launch context's build
			// directory.
			string xsctDir = Path.Combine(((IBuildDirectoryLayout)CurrentLaunchContext).BuildDirectory, "XSCT");
			// Throws if the installation cannot launch XSCT; the catch below turns that into a
			// failed load.
			if (_xsct == null)
				_xsct = VitisInstallation.Get(_VitisSettings.VitisVersionHint).LaunchXsct(xsctDir, ProjectLocation.PrimaryDirectory, xsctLog, ((IBuildDirectoryLayout)CurrentLaunchContext).BuildDirectory) ?? throw new Exception("Failed to launch XSCT");

			_workspaceParser = new VitisWorkspaceParser(ProjectLocation.PrimaryDirectory, buildLog, _vitisServices, ConfigurationInfo);
			_workspaceParser.Completed += (workspace, error) =>
			{
				// Success is reported only with a workspace and no error; the build log is
				// disposed in both cases before the UI-thread update.
				if (error == null && workspace != null)
					buildLog.ReportSuccess();
				buildLog.Dispose();
				DebugLog.InvokeOnUIThread(() => OnWorkspaceLoaded(workspace, error, false));
			};
			_workspaceParser.Start();
		}
		catch (Exception ex)
		{
			// Synchronous failures skip the parser and mark the project Failed at once.
			OnWorkspaceLoaded(null, ex, false);
		}
	}

	internal ParsedVitisWorkspace Workspace
	{
		get => _workspace;
		private set => _workspace = value;
	}

	/// <summary>
	/// Sets LoadStatus from the error. A non-null workspace replaces the current one and everything
	/// derived from it. Otherwise a placeholder document shows the load state, and the previous
	/// Workspace value is left unchanged.
	/// </summary>
	private void OnWorkspaceLoaded(ParsedVitisWorkspace obj, Exception ex, bool reloadCodeModel)
	{
		if (ex != null)
			LoadStatus = ProjectLoadStatus.FromState(ProjectLoadState.Failed);
		else
			LoadStatus = ProjectLoadStatus.FromState(ProjectLoadState.Loaded);

		if (obj != null)
		{
			// Back links are set up before the workspace is saved to XML or used by the document.
			obj.SetupBackLinks();

			Workspace = obj;
			if (CurrentLaunchContext != null)
				XmlTools.SaveObject(obj, Path.Combine(((IBuildDirectoryLayout)CurrentLaunchContext).BuildDirectory, "ParsedWorkspace.xml"));

			var document = ProjectDocument as XilinxProjectDocument;
			// The existing document is updated in place when it accepts the workspace; otherwise
			// it is replaced.
			if (document == null || !document.TryUpdate(obj))
				ProjectDocument = document = new XilinxProjectDocument(this, obj);

			// Keeps only parsed entries whose app is known and not a library; entries with a null
			// App are dropped because null is not equal to false.
			_apps = EnumerateItems<XilinxAppEntry>(document).Where(a => a is ParsedAppEntry entry && entry.App?.IsLibrary == false).ToArray();
			// The saved startup name wins, then the first app; with no apps the startup app
			// becomes null.
			StartupAppProperty = _apps.FirstOrDefault(IsSavedStartupApp) ?? _apps.FirstOrDefault();

			// The code-model source keeps this workspace and the configuration selected at this
			// moment; later selection changes need another load.
			CodeModelHost.SetSource(_codeModelSource = new CodeModelSource(obj, _selectedConfiguration, _VitisSettings.VitisVersionHint), reloadCodeModel);
			_headerDiscoveryTip?.Invalidate();
			return;
		}

		if (!(ProjectDocument is PlaceholderProjectDocument))
			ProjectDocument = new PlaceholderProjectDocument(this);

		(ProjectDocument as PlaceholderProjectDocument)?.SetLoadState(LoadStatus.State);
	}

	public override void AddTreeNodes(List<IProjectTreeNode> nodes)
	{
		foreach (var app in _apps ?? new XilinxAppEntry[0])
			nodes.Add(new ApplicationTreeNode(app));
		base.AddTreeNodes(nodes);
	}

	public override void SelectTreeNode(IProjectTreeNode node)
	{
		if (node is ApplicationTreeNode appNode)
		{
			SetStartupApp(appNode.Application);
			return;
		}
		base.SelectTreeNode(node);
	}

	public override string StartupAppName
	{
		get
		{
			// An explicitly set startup name overrides the one saved in mode settings.
			return base.ExplicitStartupAppName ?? _VitisSettings?.ProjectModeSettings?.StartupAppName;
		}
	}

	/// <summary>
	/// Releases any startup-app lock, saves the name, moves the startup flag, then reports the
	/// settings change and asks for reconfiguration.
	/// </summary>
	public void SetStartupApp(XilinxAppEntry value)
	{
		StartupAppSettingLock?.Release();
		_VitisSettings.ProjectModeSettings.StartupAppName = value.Name;
		StartupAppProperty = value;
		OnProjectSettingsChanged();
		OnProjectReconfigurationRequired();
	}

	protected override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding GetIdeInfoForBuilding(IBuildConfiguration configurationDescriptor, BuildRequestData requestInformation)
	{
		var ide = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding();
		FillProjectInfo(configurationDescriptor, ide, null);

		// Only IDE-initiated builds carry a request; it is attached to the Vitis info so the build
		// sees which request started it.
		if (requestInformation is IdeBuildOperationData obd)
		{
			if (ide.ProjectSpecificInfo is VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.XilinxVitisProjectIDEInfo vitisInfo)
				vitisInfo.Request = obd.Request;
		}
		return ide;
	}

	public IConfigurationInfo ConfigurationInfo
	{
		get
		{
			return _selectedConfiguration;
		}
	}

	/// <summary>
	/// Dependencies are always expanded; rebuild chooses between a full rebuild and a regular
	/// build.
	/// </summary>
	public void QueueBuild(ProjectBuildRequest request, bool rebuild = false, bool buildAsynchronously = true)
	{
		var data = new IdeBuildOperationData() { Request = request };
		data.BuildType = rebuild ? VirtualProjectBuildType.Rebuild : VirtualProjectBuildType.Regular;
		data.AutoExpandDependencies = true;
		data.RunAsynchronously = buildAsynchronously;
		SubmitBuildRequest(data);
	}

	/// <summary>
	/// Base cleanup runs first; exceptions from disposing XSCT are swallowed so Dispose does not
	/// throw for them.
	/// </summary>
	public override void Dispose()
	{
		base.Dispose();
		try
		{
			Xsct?.Dispose();
		}
		catch { }
	}

	/// <summary>
	/// Same as a normal debug session except that the given app, not the startup app, supplies the
	/// target path and variables.
	/// </summary>
	public void LaunchDebugSessionFor(XilinxAppEntry app, bool pauseAtEntry)
	{
		var info = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging();
		FillProjectInfo(_selectedConfiguration, info, app);

		var params1 = new GDBSessionLaunchOptions()
		{
			MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings.SavedFileName),
			ProjectInfo = info
		};
		DebugLog.Instance.Backend.StartDebugSession(params1, pauseAtEntry);
	}

	/// <summary>
	/// Replays OnWorkspaceLoaded with the workspace already parsed, which rebuilds the document and
	/// app list without running the parser. Nothing happens before the first successful load.
	/// </summary>
	public void ScheduleWorkspaceLoad()
	{
		var workspace = Workspace;
		if (workspace == null)
			return;
		DebugLog.InvokeOnUIThread(() => OnWorkspaceLoaded(workspace, null, false));
	}

	/// <summary>
	/// Returns null without a workspace. Otherwise it finds the first app that owns the file and
	/// returns one context listing all apps with that app preselected, or null when none owns the
	/// file.
	/// </summary>
	public CppProjectEngine.Interfaces.DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string path)
	{
		ParsedApp app = null;
		var src = Workspace;
		if (src == null)
			return null;
		foreach (var candidate in src.Apps)
		{
			foreach (var file in candidate.GetAllSourceFiles())
				if (PathTools.IsSamePath(file, path))
				{
					app = candidate;
					break;
				}
			if (app != null)
				break;
		}
		return new CppProjectEngine.Interfaces.DiscoveredHeaderDirectoryAddContext[] { new SpecificTarget(TargetType.App, src.Apps.ToArray(), app) };
	}

	/// <summary>
	/// Throws unless the context selects a parsed app. Each directory is made relative to the app's
	/// base directory and converted to Eclipse-variable form. It is then added through XSCT as an
	/// application-scope include-path, and one reparse follows all additions.
	/// </summary>
	public void AddIncludeDirectories(IEnumerable<CppProjectEngine.Interfaces.AutoDiscoveredDirectory> candidates, CppProjectEngine.Interfaces.DiscoveredHeaderDirectoryAddContext context)
	{
		var app = (context as SpecificTarget)?.SelectedTarget as VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Invalid app");
		foreach (var i in candidates)
		{
			var relPath = PathTools.MakeProjectRelativePath(app.BaseDirectory, i.OriginalDirectory, false).Replace('\\', '/');
			InitializeXsct().Settings.AddSetting(app.Name, "include-path", XsctSession.SettingScope.Application, MakeVitisRelative(relPath, true));
		}

		RebuildProject(RefreshKind.Default);
	}

	#region CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTipProvider

	/// <summary>
	/// A tip is offered only when headers are missing and some domain's BSP reports missing
	/// includes. The tip object is created once and reused, and each workspace load invalidates it.
	/// </summary>
	public CppProjectEngine.Interfaces.IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(CppProjectEngine.Interfaces.MissingHeaderFile[] missingHeaders, bool isContextDirectoryApp)
	{
		if (!missingHeaders.IsNullOrEmpty())
		{
			var workspace = Workspace;
			if (workspace != null)
			{
				if (workspace.AllDomains.FirstOrDefault(d => d.BSP?.IsMissingIncludes ?? false) != null)
				{
					if (_headerDiscoveryTip == null)
						_headerDiscoveryTip = new EmbeddedProjectBase.HeaderDiscoveryTip(this);
					return _headerDiscoveryTip;
				}
			}
		}
		return null;
	}
	#endregion

	protected override void OnDomainsChanged(DomainChangeArgs args)
	{
		// The missing-include check is posted to the UI thread before the base class handles the
		// change.
		DebugLog.InvokeOnUIThread(CheckForMissingIncludes);
		base.OnDomainsChanged(args);
	}

	private bool IsSavedStartupApp(XilinxAppEntry app)
	{
		return app.Name == _VitisSettings.ProjectModeSettings.StartupAppName;
	}

	/// <summary>
	/// When any BSP reports missing includes, the project is reparsed with the RegenerateBsp flag;
	/// otherwise nothing happens.
	/// </summary>
	private void CheckForMissingIncludes()
	{
		var ws = Workspace;
		if (ws != null)
			if (ws.AllDomains.FirstOrDefault(d => d.BSP?.IsMissingIncludes ?? false) != null)
				RebuildProject(RefreshKind.RegenerateBsp);
	}

	/// <summary>
	/// Its name is only ever Debug or Release. The optional saved configuration supplies only the
	/// platform name. The same object serves as the build configuration and the IConfigurationInfo
	/// given to the parser.
	/// </summary>
	public class BuildConfigurationOption : IBuildConfiguration, IConfigurationInfo
	{
		readonly VisualGDBConfiguration _configuration;
		readonly string _name;

		public BuildConfigurationOption(bool isDebug, VisualGDBConfiguration config = null)
		{
			_configuration = config;
			_name = isDebug ? "Debug" : "Release";
		}

		public string ConfigurationName { get { return _name; } }

		public string PlatformName
		{
			get
			{
				return _configuration?.PlatformName ?? "VisualGDB";
			}
		}

		/// <summary>
		/// True when the name contains "debug" in any case, so Debug gives true and Release gives
		/// false.
		/// </summary>
		public bool? IsDebug
		{
			get { return ConfigurationName?.ToLower()?.Contains("debug") ?? false; }
		}

		/// <summary>
		/// Release matches app configurations whose class ends in ".release"; any other case
		/// requires a ".debug" suffix. The comparison is case-sensitive.
		/// </summary>
		public bool MatchesAppConfiguration(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedAppConfiguration appConfig)
		{
			if (IsDebug == false)
				return appConfig.Class.EndsWith(".release");

			return appConfig.Class.EndsWith(".debug");
		}

		/// <summary>
		/// Compares the system configuration name with Release or Debug, ignoring case.
		/// </summary>
		public bool MatchesSystemConfiguration(VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace.ParsedSystemConfiguration systemConfig)
		{
			if (IsDebug == false)
				return StringComparer.InvariantCultureIgnoreCase.Compare(systemConfig.Name, "Release") == 0;

			return StringComparer.InvariantCultureIgnoreCase.Compare(systemConfig.Name, "Debug") == 0;
		}
	}

	/// <summary>
	/// Gives the Xilinx debugger live access to the project: each property reads the current
	/// startup app, workspace or XSCT session when called.
	/// </summary>
	private class ProjectDebugContext : IXilinxDebugContext, BSPEngine.IAdvancedProjectDebugContext, BSPEngine.IAdvancedProjectDebugService
	{
		readonly XilinxVitisProject _project;

		public ProjectDebugContext(XilinxVitisProject project)
		{
			_project = project;
		}

		public string StartupAppPath
		{
			get { return _project.StartupAppProperty?.StartupFilePath; }
		}

		public bool NeedsBootloader
		{
			// Assumes a bootloader is needed when no workspace has been parsed.
			get { return _project.Workspace?.HasBootloader ?? true; }
		}

		public XsctSession GetController()
		{
			return _project.Xsct;
		}
	}

	/// <summary>
	/// Shows one app under the "Applications" group; selecting it makes that app the startup app.
	/// </summary>
	protected class ApplicationTreeNode : EmbeddedProjectBase.CustomTreeNode
	{
		readonly XilinxAppEntry _application;

		public XilinxAppEntry Application
		{
			get { return _application; }
		}

		public ApplicationTreeNode(XilinxAppEntry application) : base(application.Name, "Applications", null)
		{
			_application = application;
		}
	}

	/// <summary>
	/// Code-model view of one parsed workspace and configuration, created on each successful load.
	/// </summary>
	private class CodeModelSource : ICodeModelSource
	{
		readonly ParsedVitisWorkspace _workspace;
		readonly BuildConfigurationOption _configuration;
		readonly string _vitisVersion;

		public CodeModelNode ParentNode
		{
			get { return null; }
		}

		public CodeModelSource(ParsedVitisWorkspace workspace, BuildConfigurationOption configuration, string vitisVersion)
		{
			_workspace = workspace;
			_configuration = configuration;
			_vitisVersion = vitisVersion;
		}

		/// <summary>
		/// A null extension map accepts every file. Otherwise only extensions the map marks true
		/// are added, with the dot included, as Path.GetExtension returns it.
		/// </summary>
		public void AddSourceFiles(ProjectFileCollection collection, Dictionary<string, bool> extensions)
		{
			foreach (var target in _workspace.AllTargets)
			{
				foreach (var file in target.GetAllSourceFiles())
				{
					if (extensions == null || extensions.GetOrDefault(Path.GetExtension(file)))
						collection.AddFile(new DocumentPath(file, null, null), true);
				}
			}
		}

		/// <summary>
		/// Returns null when the toolchain has no root directory. A target prefix P gives
		/// P-gcc.exe, P-g++.exe and P-gdb.exe under bin, and the ID com.xilinx.vitis.P.
		/// </summary>
		private BuildToolchain CreateToolchain(VitisInstallation.ToolchainInfo toolchain)
		{
			if (toolchain.RootDirectory == null)
				return null;

			var source = new ToolchainSource.Other(toolchain.RootDirectory);
			var definition = new Toolchain();
			definition.ToolchainName = "Xilinx toolchain for " + toolchain.TargetPrefix;
			definition.BinaryDirectory = "bin";
			definition.GNUTargetID = toolchain.TargetPrefix;
			definition.GCCExecutable = toolchain.TargetPrefix + "-gcc.exe";
			definition.GXXExecutable = toolchain.TargetPrefix + "-g++.exe";
			definition.GDBExecutable = toolchain.TargetPrefix + "-gdb.exe";
			definition.ToolchainID = "com.xilinx.vitis." + toolchain.TargetPrefix;
			return new ManagedToolchain(new LoadedToolchain(source, definition, false)).Evaluate(null, default(ToolchainEvaluationOptions));
		}

		/// <summary>
		/// First adds one target per BSP library that has source files, plus each domain's built-in
		/// app, using the domain's toolchain. It then adds each workspace app with its own
		/// toolchain and the include directories and macros of its matching configuration. Throws
		/// if the Vitis version is not installed.
		/// </summary>
		public CodeModelDefinition BuildCodeModel(CodeModelContext context, ProjectFileCollection collection, Dictionary<string, bool> extensions, GalleRio.CppEngine.IntelliSenseSetupProgressObject progress)
		{
			progress?.UpdateProgress("Building code model...", -1d);
			var result = new CodeModelDefinition()
			{
				Targets = new List<CodeModelTarget>(),
				TargetsByFile = new Dictionary<string, CodeModelTarget>(),
				Flags = CodeModelFlags.IndexSources | CodeModelFlags.IndexHeaders,
				Kind = CodeModelKind.Default
			};

			var vitis = VitisInstallation.Get(_vitisVersion);
			foreach (var platform in _workspace.Platforms)
			{
				foreach (var group in platform.DomainGroups.EnsureNotNull())
				{
					foreach (var domain in group.Domains)
					{
						if (domain.BSP?.ProcessorDirectories != null)
						{
							var toolchain = CreateToolchain(vitis.FindToolchain(domain.BSP.ToolchainTarget));
							foreach (var dir in domain.BSP.ProcessorDirectories)
							{
								foreach (var library in dir.Libraries)
								{
									if (library.SourceFiles != null)
									{
										var target = AddTarget(library, context, result, toolchain, collection);
										if (target != null)
										{
											// The processor directory's include folder is added to
											// each library target built from that directory.
											if (dir.IncludeDirectory?.FullPath != null)
												target.GetSettings().IncludeDirectories.Add(new ToolchainSettings.IncludeDirectory() { Kind = ToolchainSettings.IncludeDirectoryKind.Regular, FullPath = dir.IncludeDirectory.FullPath });
										}
									}
								}
							}

							if (domain.BuiltInApp != null)
								AddTarget(domain.BuiltInApp, context, result, toolchain, collection);
						}
					}
				}
			}

			foreach (var app in _workspace.Apps)
			{
				string toolchainTarget = _workspace.LookupToolchainForApp(app);
				var toolchain = CreateToolchain(vitis.FindToolchain(toolchainTarget));
				var target = AddTarget(app, context, result, toolchain, collection);
				if (target != null && app.Configurations != null)
				{
					// Uses the app configuration matching the selected Debug/Release option, or
					// the first one when none matches.
					var configuration = app.Configurations.FirstOrDefault(MatchesSelectedConfiguration) ?? app.Configurations.FirstOrDefault();
					if (configuration != null)
					{
						var settings = target.GetSettings();
						foreach (var dir in configuration.IncludeDirectories)
						{
							// Include directories that cannot be resolved to a full path are
							// skipped.
							string fullPath = PathTools.TryGetFullPath(dir);
							if (fullPath != null)
								settings.IncludeDirectories.Add(new ToolchainSettings.IncludeDirectory() { Kind = ToolchainSettings.IncludeDirectoryKind.Regular, FullPath = fullPath });
						}

						foreach (var macro in configuration.PreprocessorMacros)
							settings.PreprocessorMacros.Add(ToolchainSettings.PreprocessorMacro.FromAEqualsBForm(macro, false));
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Include directories are joined to the source's base directory and macros are parsed from
		/// A=B form. Because TargetsByFile is written with the indexer, a file shared by several
		/// targets maps to the last one added.
		/// </summary>
		private static CodeModelTarget AddTarget(ParsedTarget source, CodeModelContext context, CodeModelDefinition definition, BuildToolchain toolchain, ProjectFileCollection collection)
		{
			var target = new CodeModelTarget(context) { Toolchain = toolchain };
			var settings = target.GetSettings();
			foreach (var dir in source.RelativeIncludeDirs)
				settings.IncludeDirectories.Add(new ToolchainSettings.IncludeDirectory() { Kind = ToolchainSettings.IncludeDirectoryKind.Regular, FullPath = Path.Combine(source.BaseDirectory, dir) });

			foreach (var macro in source.PreprocessorMacros)
				settings.PreprocessorMacros.Add(ToolchainSettings.PreprocessorMacro.FromAEqualsBForm(macro, false));

			definition.Targets.Add(target);
			foreach (var file in source.GetAllSourceFiles())
			{
				if (collection != null)
					collection.AddFile(new DocumentPath(file, null, null), true);
				definition.TargetsByFile[file] = target;
			}
			return target;
		}

		public bool ShouldIgnoreFile(string path)
		{
			return false;
		}

		/// <summary>
		/// Extension matching ignores case and needs the leading dot, so ".C" matches main.c; the
		/// set removes duplicates across targets.
		/// </summary>
		public void CollectFilesWithExtension(HashSet<string> files, string extension)
		{
			foreach (var target in _workspace.AllTargets)
			{
				foreach (var file in target.GetAllSourceFiles().Concat(target.GetAllHeaderFiles()))
				{
					if (string.Equals(Path.GetExtension(file), extension, StringComparison.OrdinalIgnoreCase))
						files.Add(file);
				}
			}
		}

		/// <summary>
		/// Without a selected configuration nothing matches, so BuildCodeModel falls back to each
		/// app's first configuration.
		/// </summary>
		private bool MatchesSelectedConfiguration(ParsedAppConfiguration configuration)
		{
			return _configuration?.MatchesAppConfiguration(configuration) ?? false;
		}
	}
}
