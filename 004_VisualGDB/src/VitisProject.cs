/*
 * Presents a Vitis workspace as an IDE project and drives the external XSCT tool for it.
 * RefreshWorkspace rebuilds the build context, starts or reuses the XSCT process, and launches a
 * background scanner. The scanner's completion is passed to the UI thread, where
 * PopulateVisualGDBWorkspace stores the parsed workspace, updates the node tree, picks the startup
 * app and rebuilds the code model. FillProjectInfo is the shared step behind the build, debug and
 * property-editing info. The XSCT engine held in m_XSCT is shared by platform registration, FPGA
 * programming, BSP regeneration and include-path edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using BSPEngine;
using CppProjectEngine.Interfaces;
using CppProjectEngine.Settings;
using ZalmeZa.Documents;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Dialogs;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Debugger;
using VisualGDB.ProjectEngine;

internal partial class VitisProject : ProjectBase, IXilinxProject, IStartupAppProvider, IDisposable, IConfigurationProvider, ISourceControlProvider, IReloadableProject, IAdvancedProjectWithHeaderDiscoverySupport, IBuildSettingsAccesor, IHighLevelHeaderDiscoveryTipProvider
{
	/// <summary>
	/// Throws unless the subsystem settings are Vitis settings. Starts with a NoWorkspaceState
	/// placeholder until the first scan completes, and makes sure a project GUID exists.
	/// </summary>
	public VitisProject(VisualGDBCoreBackend backend, VisualGDBProjectSettings2 settings)
		: base(settings)
	{
		Backend = backend;
		// Null when there is no host; every later use goes through ?. so a missing storage only
		// skips cache resets.
		m_SessionStorage = AppHost.Toolchain2.Host?.OpenSessionStorage(StorageScope.Project, true);

		m_XilinxDSProjectSubsystemSettings = Settings.Project as XilinxVitisProjectSubsystemSettings;
		if (m_XilinxDSProjectSubsystemSettings == null)
			throw new Exception(Settings.SavedFileName + " is not an Xilinx Vitis-based project");

		m_Actions = new VitisWorkspaceCommands(this);
		Project = new NoWorkspaceState(this);
		// A null ProjectModeSettings and an empty GUID both lead here. Saving right away persists
		// the new GUID, so later loads read the same value.
		if ((m_XilinxDSProjectSubsystemSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
		{
			if (m_XilinxDSProjectSubsystemSettings.ProjectModeSettings == null)
				m_XilinxDSProjectSubsystemSettings.ProjectModeSettings = new XilinxVitisProjectModeSettings();
			m_XilinxDSProjectSubsystemSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
			Settings.SaveOrThrow();
		}

		// Each saved configuration yields a Debug and a Release option, in that order. Two saved
		// configurations give four options. With none saved, two options wrap a null
		// configuration.
		if (Settings.Configurations.IsNullOrEmpty())
			DisplayConfigurations = MakeConfigurationList(new[] { new ConfigurationOption(true, null), new ConfigurationOption(false, null) });
		else
			DisplayConfigurations = MakeConfigurationList(Settings.Configurations.SelectMany(c => new[] { new ConfigurationOption(true, c), new ConfigurationOption(false, c) }).ToArray());
	}

	public XsctEngine XsctEngine => m_XSCT;

	/// <summary>
	/// With makeMingw set, a relative path that does not start with "${" is slash-converted and
	/// inserted into the rule's format. For example, "src\inc" becomes the format applied to
	/// "src/inc". Absolute and variable-based paths only get forward slashes. Without makeMingw,
	/// the reverse happens: the first regex group is extracted, and an unmatched path is returned
	/// unchanged.
	/// </summary>
	public static string FormatEclipsePath(string xilinxPath, bool makeMingw)
	{
		if (makeMingw)
		{
			if (!xilinxPath.StartsWith("${") && !PathHelper.IsAbsolute(xilinxPath))
				return string.Format(XilinxRules.Instance.EclipseRelativePathFormat, xilinxPath.Replace('\\', '/'));
			else
				return xilinxPath.Replace('\\', '/');
		}
		else
		{
			var m = XilinxRules.Instance.EclipseRelativePath.Match(xilinxPath);
			if (m.Success)
				return m.Groups[1].Value;
			else
				return xilinxPath;
		}
	}

	/// <summary>
	/// A null filePath opens a file picker, and cancelling it leaves the settings untouched. The
	/// path is stored relative to the project directory.
	/// </summary>
	public void ImportExternalApp(string filePath, string platformName, ParsedVitisWorkspace.Domain domain)
	{
		if (filePath == null)
		{
			var dlg = new OpenFileDialog() { Title = "Import an external Xilinx app", Filter = "ELF files|*.elf|All Files|*.*" };
			if (dlg.ShowDialog() != DialogResult.OK)
				return;

			filePath = dlg.FileName;
		}

		ModeSettings.ExternalApplications.Add(new ExternallyBuiltXilinxApplication()
		{
			RelativePath = PathHelper.GetRelativePath(Location.Directory, filePath, false),
			PlatformName = platformName,
			CPUName = domain.CPUName,
			ToolchainTarget = domain.BSP?.ToolchainTarget ?? GetXSCTToolchainTarget(domain.CPUName),
		});
		// Saves before refreshing. ScheduleRefresh re-populates the tree from the already parsed
		// workspace and does not rescan.
		SaveSettings();
		ScheduleRefresh();
	}

	string GetXSCTToolchainTarget(string cpu)
	{
		// Uses the first CPU rule whose regex matches the CPU name, and returns null when none
		// matches.
		return XilinxRules.Instance.CPURules.FirstOrDefault(c => c.Regex.IsMatch(cpu))?.ToolchainTarget;
	}

	public void RemoveExternalApp(ExternallyBuiltXilinxApplication artifact)
	{
		// Matches on relative path, so every entry with that path is removed, duplicates included.
		ModeSettings.ExternalApplications.RemoveAll(a => a.RelativePath == artifact.RelativePath);
		SaveSettings();
		ScheduleRefresh();
	}

	/// <summary>
	/// Registers the exported platforms with XSCT, regenerating a platform if no .xpfm file was found for it.
	/// </summary>
	public void RegisterPlatforms(EventWaitHandle waitHandle = null)
	{
		// With no parsed workspace yet, no platform is registered.
		var ws = Workspace;
		if (ws != null)
		{
			foreach (var plat in ws.Platforms)
			{
				try
				{
					string setFile = null;
					string hdfDir = null;
					// Looks for an "export" folder next to the platform file. It prefers a
					// subfolder named after the platform and otherwise takes the first subfolder,
					// then the first .xpfm file inside it.
					var xsaDir = Path.Combine(Path.GetDirectoryName(plat.PlatformFile), "export");
					if (Directory.Exists(xsaDir))
					{
						hdfDir = Path.Combine(xsaDir, plat.Name);
						if (!Directory.Exists(hdfDir))
							hdfDir = Directory.GetDirectories(xsaDir).FirstOrDefault();
						if (Directory.Exists(hdfDir))
							setFile = Directory.GetFiles(hdfDir, "*.xpfm").FirstOrDefault();
					}
					if (setFile != null && File.Exists(setFile))
					{
						ApplicationLog.Default.Log("Found " + setFile + " for " + plat.Name + ". Skipping rebuild.");
					}
					else
					{
						ApplicationLog.Default.Log("Could not find any .xpfm files in " + hdfDir + ". Doing a quick platform regeneration.");

						// If selecting the platform fails, the XSCT workspace is first pointed at
						// the platform file and the selection is retried. A second failure falls
						// to the per-platform catch below.
						try
						{
							XsctEngine.SelectPlatform(plat.Name);
						}
						catch
						{
							XsctEngine.SetWorkspace(plat.PlatformFile);
							XsctEngine.SelectPlatform(plat.Name);
						}

						XsctEngine.RebuildPlatform(waitHandle, XsctEngine.RebuildMode.Quick);
					}

					// Registration runs whether or not a rebuild happened, but only when an export
					// subfolder was found.
					if (hdfDir != null)
						XsctEngine.RegisterPlatform(hdfDir, waitHandle);
				}
				catch (Exception ex)
				{
					// Failures are logged per platform, so one broken platform does not stop the
					// others from registering.
					ApplicationLog.Default.LogException(ex, "failed to register " + plat.Name + " with XSCT");
				}
			}
		}
	}

	public XilinxVitisProjectModeSettings ModeSettings => m_XilinxDSProjectSubsystemSettings.ProjectModeSettings;

	/// <summary>
	/// The constructor guarantees ProjectModeSettings is non-null, so this does not dereference
	/// null.
	/// </summary>
	public Guid ProjectGuid => m_XilinxDSProjectSubsystemSettings.ProjectModeSettings.ProjectGUID;

	public Type[] SupportedEditorTypes => new Type[] { typeof(CommandId), typeof(FileCommand) };

	public ImageList ImageList => Backend.ImageList;

	public virtual Type ConfiguredType
	{
		get { return m_SecondStageProjectType; }
		protected set { m_SecondStageProjectType = value; }
	}

	public override DefaultSettings ProjectPaths
	{
		get
		{
			// Before the first refresh creates a build context, this falls back to the folder of
			// the settings file. Both default paths use the same directory.
			var path = BuildContext?.BaseDirectory ?? Path.GetDirectoryName(SavedFileName);
			return new DefaultSettings(path, path, false);
		}
	}

	internal DebugContextBase CreateDebugContext()
	{
		return new DebugContext(this);
	}

	public override ProjectConfiguration ActiveConfiguration => m_ActiveConfiguration;

	public override SccInformation SourceControl
	{
		get
		{
			return (Settings.Project as XilinxVitisProjectSubsystemSettings)?.SourceControl;
		}
		set
		{
			if (Settings.Project is XilinxVitisProjectSubsystemSettings cfg)
				cfg.SourceControl = value;
			SaveSettings();
		}
	}

	public bool QuickUpToDateCheck(bool fastBuild, ProjectConfiguration newConfiguration)
	{
		try
		{
			// Any missing input (workspace, installation or build context) means the state cannot
			// be verified, so the build is reported as outdated.
			var installation = VitisInstallation.TryFind(m_XilinxDSProjectSubsystemSettings.VitisVersionHint);
			var context = BuildContext;
			if (Workspace == null || installation == null || context == null)
				return false;

			// Artifacts older than the settings file count as outdated. Turning off
			// InvalidateTargetsWhenSettingsChanged sets the threshold to MinValue, which disables
			// that rule.
			var recheckTime = File.GetLastWriteTime(SavedFileName);
			var settings = context.BuildSettings.Subsystem as XilinxVitisBuildSubsystemSettings;
			if (settings != null && !settings.InvalidateTargetsWhenSettingsChanged)
				recheckTime = DateTime.MinValue;

			// Stops at the first artifact that is not up to date and logs its reason.
			foreach (var artifact in Workspace.GetAllArtifacts(installation))
				if (ArtifactChecker.CheckArtifact(context, artifact, recheckTime, out var reason) != ArtifactStatus.UpToDate)
				{
					ApplicationLog.Default.Log($"{artifact.OutputPath} is outdated due to {reason}");
					return false;
				}

			return true;
		}
		catch (Exception ex)
		{
			// An exception during the check is treated the same as an outdated artifact.
			ApplicationLog.Default.LogException(ex, "failed to perform a quick up-to-date check");
			return false;
		}
	}

	public void SetActiveConfiguration(ProjectConfiguration a)
	{
		// Any configuration that is not a ConfigurationOption becomes null here. A change restarts
		// XSCT and rescans. The comparison is by reference, so passing the current option again
		// does nothing.
		var cfg = a as ConfigurationOption;
		if (m_ActiveConfiguration == cfg)
			return;

		m_ActiveConfiguration = cfg;
		RefreshWorkspace(ReloadMode.RestartXsct);
	}

	public bool CanActivateConfiguration(ProjectConfiguration config)
	{
		return true;
	}

	public void StartDebugSession(ProjectConfiguration context, bool alwaysAsk)
	{
		// Only the non-interactive launch is supported.
		if (alwaysAsk)
			throw new NotSupportedException();
		var options = new GDBSessionLaunchOptions
		{
			MainSettingsFile = new ProjectSettingsFileInfo(Settings.SavedFileName),
			ProjectInfo = GetDebugProjectInfo()
		};
		AppHost.Toolchain2.Host.LaunchOrShowDebugSession(options, false);
	}

	public XsctEngine LaunchXsct()
	{
		// Runs platform registration under a wait window. The cancel callback sets the event that
		// XSCT calls receive. This returns m_XSCT as created by RefreshWorkspace and does not
		// start a process itself.
		var done = new ManualResetEvent(false);
		AppHost.RunWithWaitWindow(() => RegisterPlatforms(done), "Initializing XSCT", "VisualGDB is launching the XSCT tool that is used to manage Xilinx projects...", true, () => done.Set());

		return XsctEngine;
	}

	public void OnSourceFileChanged(string file)
	{
	}

	public void ReloadFile(string targetPath, bool suppressed)
	{
		ReloadFileCore(targetPath, suppressed);
	}

	public INodeIdentity StartupApp
	{
		get { return m_StartupApp; }
		// Clears the flag on the previous node before flagging the new one, so only the app
		// assigned through this setter stays marked.
		set
		{
			ApplicationLog.Default.Log("Xilinx startup app changed to " + value?.DisplayName);
			m_StartupApp?.SetIsStartupApp(false);
			m_StartupApp = value;
			m_StartupApp?.SetIsStartupApp(true);
		}
	}

	/// <summary>
	/// Shared by the build, debug and property-editing paths. overrideApp defaults to the current
	/// startup app.
	/// </summary>
	protected void FillProjectInfo(ProjectConfiguration cfg, IDELevelProjectInfoForBuilding result, INodeIdentity overrideApp = null)
	{
		result.ConfigurationNameOverride = cfg?.ConfigName;
		result.ExplicitPlatformName      = cfg?.PlatformName;

		// A failure to read the solution file is ignored, and the field is left unset.
		try { result.SolutionFile = IdeHost.SolutionFile; } catch { }

		ApplicationLog.Default.Log("Requested target: " + overrideApp?.DisplayName + ", startup app: " + StartupApp?.DisplayName);

		if (overrideApp == null)
			overrideApp = StartupApp;
		// A null app leaves TargetPath unset and gives a default linker script.
		var ll = overrideApp?.Artifact.OutputPath;
		ApplicationLog.Default.Log("Main target path: " + ll);

		if (ll != null)
			result.TargetPath = ll.Replace('\\', '/');
		result.KnownLinkerScript = overrideApp != null ? overrideApp.LinkerScript : default(LinkerScriptInfo);
		var projectInfo = new XilinxVitisProjectIDEInfo
		{
			Workspace = Workspace,
			Project = this,
			ProjectFilePath = SavedFileName,
			VitisVersion = m_XilinxDSProjectSubsystemSettings.VitisVersionHint,
		};

		var toolchainTarget = overrideApp?.GetToolchain(Workspace);

		if (toolchainTarget != null)
		{
			// The default ToolchainInfo has a null ToolchainDir, so a missing installation or
			// toolchain is filtered out by the next check.
			var vpath = VitisInstallation.TryFind(m_XilinxDSProjectSubsystemSettings.VitisVersionHint)?.LookupToolchain(toolchainTarget) ?? default(VitisInstallation.ToolchainInfo);
			if (vpath.ToolchainDir != null)
			{
				projectInfo.ToolchainBinaryDir = vpath.BinaryDir;
				// The stored prefix gets a trailing dash: a prefix P becomes "P-", ready for tool
				// names such as "P-gcc".
				projectInfo.ToolchainPrefix = vpath.Prefix + "-";
			}
		}

		var installation = VitisInstallation.TryFind(m_XilinxDSProjectSubsystemSettings.VitisVersionHint);
		var vars = new Dictionary<string, string>();
		if (installation != null && installation.HostTools.XilinxInstallationDir != null)
			vars["VITIS_ROOT"] = installation.HostTools.XilinxInstallationDir.Replace('\\', '/');
		// The app writes its variables after VITIS_ROOT, into the same dictionary, so it can
		// override that entry.
		overrideApp?.WriteSettings(Workspace, vars);

		result.ProjectSpecificInfo = projectInfo;
		result.ExtraProjectVariables = VisualGDBProjectHelpers.PropertyDictionary.MakePropertyDictionary(vars);
	}

	public void ResolvePath(ref string fileName)
	{
		// Relative names resolve against the project file's folder. Null, empty and rooted names
		// are left unchanged.
		if (!string.IsNullOrEmpty(fileName) && !Path.IsPathRooted(fileName))
			fileName = Path.Combine(Path.GetDirectoryName(SavedFileName), fileName);
	}

	public void ProgramFpgaForPlatform(ParsedVitisWorkspace.ParsedPlatform platform)
	{
		// The saved bitstream takes priority. Otherwise the XSA path with a .bit extension is
		// used. If both are empty, ProgramFpga throws FileNotFoundException.
		var bitFile = m_XilinxDSProjectSubsystemSettings.BitstreamFile;
		if (string.IsNullOrEmpty(bitFile) && !string.IsNullOrEmpty(platform.XSAFile))
			bitFile = Path.ChangeExtension(platform.XSAFile, ".bit");
		ResolvePath(ref bitFile);

		// Holding Shift programs right away, without the dialog and without saving the bitstream
		// path.
		if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
		{
			ProgramFpga(bitFile, false);
		}
		else
		{
			GenericOKCancelWindow.Run<EmptyResult>(new ProgramFPGAControl(this, bitFile), 1200, null);
		}
	}

	internal void ProgramFpga(string bitFile, bool saveBitFile = false)
	{
		// Checks the file up front so no XSCT session is opened for a missing bitstream.
		if (!File.Exists(bitFile))
			throw new FileNotFoundException("Missing " + bitFile);

		if (saveBitFile)
		{
			// Stored relative to the project folder, so ResolvePath can restore it later.
			m_XilinxDSProjectSubsystemSettings.BitstreamFile = PathHelper.GetRelativePath(Path.GetDirectoryName(SavedFileName), bitFile, false);
			SaveSettings();
		}

		var xsct = XsctEngine;
		// The XSCT debug settings are read from the embedded debug method's XML configuration. A
		// missing configuration throws before any programming starts.
		var configuration = (Settings.Debug as EmbeddedDebugSubsystemSettings).DebugMethod.Configuration ?? throw new Exception("Missing debug method configuration");
		var cfg = XmlTools.LoadObject<XilinxDebugSettings>(configuration, new Type[0]);
		AppHost.Toolchain2.RunBlockingTask<int>(progress =>
		{
			using (new FpgaProgramming.Session(xsct, progress))
			{
				// Reports -1/-1 as indeterminate progress while the session programs the device.
				progress.ReportTaskProgress(-1, -1, null);
				FpgaProgramming.Program(xsct, bitFile, cfg);
			}
			return 0;
		}, "Programming FPGA", DialogService.ReportError, new[] { "Programming FPGA..." });
	}

	public void RegenerateBsp(ParsedVitisWorkspace.Domain domain)
	{
		var descriptor = domain.MakeDescriptor();
		// Throws before any XSCT work starts when the domain cannot be fully described.
		if (!descriptor.IsComplete)
			throw new Exception("Incomplete domain descriptor");

		AppHost.Toolchain2.RunTask<int>(progress =>
		{
			progress.ReportTaskProgress(-1, -1, null);
			using (var session = XsctEngine.Bsps.OpenDomain(descriptor))
				session.Regenerate(progress, true);
			return 0;
		}, "Regenerating BSP", 0, new[] { "Loading BSP...", "Regenerating BSP..." });
		// Rescans afterwards so the regenerated BSP's files and include folders appear in the tree
		// and the code model.
		RefreshWorkspace(ReloadMode.Normal);
	}

	public void RegenerateAllDomains(ParsedVitisWorkspace.ParsedPlatform platform)
	{
		// Keeps only domains whose BSP has a root. The query is lazy and is enumerated twice, once
		// for the step labels and once in the task, so both follow the same order.
		var domains = platform.DomainGroups.EnsureNotNull().SelectMany(g => g.Domains).Where(d => d.BSP?.Root != null);
		AppHost.Toolchain2.RunTask<int>(progress =>
		{
			progress.ReportTaskProgress(-1, -1, null);
			foreach (var domain in domains)
			{
				var descriptor = domain.MakeDescriptor();
				// An incomplete domain is reported as a failed step and skipped, so the step count
				// still matches the labels.
				if (!descriptor.IsComplete)
					progress.ReportTaskCompletion(false);
				else
				{
					using (var session = XsctEngine.Bsps.OpenDomain(descriptor))
						session.Regenerate(progress, false);
				}
			}
			return 0;
		}, "Regenerating BSP", 0, domains.ArraySelect(d => "Regenerating " + d.Name + "..."));
		RefreshWorkspace(ReloadMode.Normal);
	}

	public void EditBspSettings(Func<ISelectableXilinxBSPScope[]> scopes)
	{
		// Makes sure platforms are registered with XSCT before the settings window uses it.
		LaunchXsct();
		XilinxBSPConfigurationWindow.Run(scopes);
		RefreshWorkspace(ReloadMode.Normal);
	}

	public override IDELevelProjectInfoForDebugging GetDebugProjectInfo()
	{
		var info = new IDELevelProjectInfoForDebugging();
		FillProjectInfo(m_ActiveConfiguration, info, null);
		return info;
	}

	public override IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(ProjectConfiguration cfg = null)
	{
		var info = new IDELevelProjectInfoForPropertyEditing();
		// Falls back from the requested configuration to the active one, then to the first
		// displayed option.
		var selected = cfg ?? m_ActiveConfiguration ?? DisplayConfigurations?.Items?.FirstOrDefault();
		ApplicationLog.Default.Log("Collecting IDE-level information for " + selected?.ConfigName + "...");
		FillProjectInfo(selected, info, null);
		return info;
	}

	public override ProjectContext2 CreateProjectDescriptor()
	{
		return new ProjectContext2(Settings, null, GetPropertyEditingInfo(null), false, null, ContextFlags.Default, null);
	}

	public override string[] GetGeneratedFiles(string expression)
	{
		return new string[0];
	}

	public override void RefreshOnFocus(bool entering)
	{
		// Skipped during the initial load. Every other focus change restarts XSCT and rescans.
		if (ExecutionState.Status != ProjectStatus.Loading)
			RefreshWorkspace(ReloadMode.RestartXsct);
	}

	public void DisposeWorkspaceLoader()
	{
		SafeDispose.Clear(ref m_WorkspaceLoader);
	}

	void IReloadableProject.Reload()
	{
		RefreshWorkspace(ReloadMode.RestartXsct);
	}

	public void RefreshWorkspace(ReloadMode mode = ReloadMode.Normal)
	{
		// Mode flags combine: ResetCache clears session storage, ShowLog activates the log pane,
		// and RestartXsct replaces the XSCT process.
		try
		{
			if ((mode & ReloadMode.ResetCache) != 0)
				m_SessionStorage?.Reset();

			// The old scanner is disposed before a new one starts, so a stale scan cannot deliver
			// its result over the new one.
			SafeDispose.Clear(ref m_WorkspaceLoader);
			SafeDispose.Clear(ref BuildContext);

			var request = new LogSinkRequest(AdvancedBuildLogSinkRequestType.Configure, Settings, SavedFileName);
			if ((mode & ReloadMode.ShowLog) != 0)
				request.Flags |= LogSinkFlags.Activate;

			var logSink = AppHost.Toolchain2.Host.GetLogSink(request);
			// The build context must exist before XSCT starts, because the XSCT folder and the
			// parsed-workspace snapshot live under its build directory.
			BuildContext = new ProjectBuildContext(Settings, AppHost.Toolchain2.ErrorSink, logSink?.Writer, ProjectBuildContext.ContextMode.Configure, ContextFlags.Default, CreateBuildInfo(m_ActiveConfiguration, null), null, null);

			string log = null;
			if (m_XilinxDSProjectSubsystemSettings.LogXSCTCommunication)
				log = Path.Combine(Path.GetDirectoryName(SavedFileName), "XSCT.log");

			if ((mode & ReloadMode.RestartXsct) != 0)
				SafeDispose.Clear(ref m_XSCT);

			var xsctDir = Path.Combine(BuildContext.BuildDirectory, "XSCT");
			// Reuses the running XSCT unless RestartXsct disposed it above. A null return from
			// StartXsct becomes an exception.
			if (m_XSCT == null)
				m_XSCT = VitisInstallation.Find(m_XilinxDSProjectSubsystemSettings.VitisVersionHint).StartXsct(xsctDir, Location.Directory, log, BuildContext.BuildDirectory) ?? throw new Exception("Failed to launch XSCT");

			m_WorkspaceLoader = new VitisWorkspaceScanner(Location.Directory, logSink, m_SessionStorage, SelectedConfiguration);
			// The callback owns the log sink: it marks success only for a workspace with no error,
			// disposes the sink, then passes the result to the UI thread.
			m_WorkspaceLoader.Completed += (ws, ex) =>
			{
				if (ex == null && ws != null)
					logSink.MarkSucceeded();
				logSink.Dispose();
				AppHost.Invoke(() => PopulateVisualGDBWorkspace(ws, ex, false));
			};
			m_WorkspaceLoader.Start();
		}
		catch (Exception ex)
		{
			// Setup failures take the same path as scan failures and leave the project in
			// NeedsConfiguration.
			PopulateVisualGDBWorkspace(null, ex, false);
		}
	}

	internal ParsedVitisWorkspace Workspace
	{
		get => m_Workspace;
		private set => m_Workspace = value;
	}

	void PopulateVisualGDBWorkspace(ParsedVitisWorkspace ws, Exception e, bool failIfOutdated)
	{
		// Any error leaves the project in NeedsConfiguration, even when a workspace is also
		// supplied.
		if (e != null)
			ExecutionState = ProjectState.FromStatus(ProjectStatus.NeedsConfiguration);
		else
			ExecutionState = ProjectState.FromStatus(ProjectStatus.Configured);

		if (ws != null)
		{
			// Back links are set up before the workspace is published or saved.
			ws.SetupBackLinks();
			Workspace = ws;
			if (BuildContext != null)
				XmlTools.SaveObject(ws, Path.Combine(BuildContext.BuildDirectory, "ParsedWorkspace.xml"), new Type[0]);

			var node = Project as VitisWorkspaceNode;
			// Updates the existing tree in place when possible and replaces it otherwise.
			if (node == null || !node.TryUpdate(ws))
				Project = node = new VitisWorkspaceNode(this, ws);

			// Only non-library app nodes with a parsed app are candidates. The app whose name
			// matches the saved startup name wins, otherwise the first candidate is used.
			var apps = FindNodes<INodeIdentity>(node).Where(a => a is VitisAppNode app && app.App?.IsLibrary == false).ToArray();
			StartupApp = apps.FirstOrDefault(IsAppIntendedForVisualGDB) ?? apps.FirstOrDefault();

			CodeModelHost.Rebuild(new CodeModelBuilder(ws, m_ActiveConfiguration, m_XilinxDSProjectSubsystemSettings.VitisVersionHint), failIfOutdated);
			// The missing-includes tip is dismissed once a fresh workspace is in place.
			m_UserReactionHandler?.Dismiss();
			return;
		}

		// On failure the previous Workspace value is kept, while the tree shows the placeholder
		// with the current status.
		if (!(Project is NoWorkspaceState))
			Project = new NoWorkspaceState(this);

		(Project as NoWorkspaceState)?.SetStatus(ExecutionState.Status);
	}

	public void SetStartupApp(INodeIdentity info)
	{
		PendingOperation?.Cancel();

		// The name is saved so IsAppIntendedForVisualGDB picks the same app after the next scan.
		m_XilinxDSProjectSubsystemSettings.ProjectModeSettings.StartupAppName = info.DisplayName;
		StartupApp = info;
		SaveSettings();
	}

	protected override IDELevelProjectInfoForBuilding CreateBuildInfo(ProjectConfiguration cfg, BuildRequestBase request)
	{
		var result = new IDELevelProjectInfoForBuilding();
		FillProjectInfo(cfg, result, null);
		var vpbr = request as VitisBuildRequest;
		// Only Vitis build requests carry a specific target. Other requests keep the startup-app
		// info from FillProjectInfo.
		if (vpbr != null)
		{
			var xvpph = result.ProjectSpecificInfo as XilinxVitisProjectIDEInfo;
			if (xvpph != null)
				xvpph.Request = vpbr.Request;
		}
		return result;
	}

	public IVitisConfiguration SelectedConfiguration => m_ActiveConfiguration;

	public void QueueBuild(BuildTarget target, bool rebuild = false, bool activateOutput = true)
	{
		var request = new VitisBuildRequest() { Request = target };
		request.BuildType = rebuild ? VirtualProjectBuildType.Rebuild : VirtualProjectBuildType.Build;
		request.IsExplicit = true;
		request.ActivateOutput = activateOutput;
		// Marked explicit; rebuild selects the Rebuild build type.
		EnqueueBuild(request);
	}

	public override void Dispose()
	{
		// Base cleanup runs first. Exceptions from shutting down XSCT are swallowed so disposal
		// always completes.
		base.Dispose();
		try
		{
			XsctEngine?.Dispose();
		}
		catch
		{}
	}

	public void DebugStartupApp(INodeIdentity app, bool silentMode)
	{
		var info = new IDELevelProjectInfoForDebugging();
		FillProjectInfo(m_ActiveConfiguration, info, app);

		var options = new GDBSessionLaunchOptions
		{
			MainSettingsFile = new ProjectSettingsFileInfo(Settings.SavedFileName),
			ProjectInfo = info
		};
		AppHost.Toolchain2.Host.LaunchOrShowDebugSession(options, silentMode);
	}

	public void ScheduleRefresh()
	{
		// Re-populates from the already parsed workspace on the UI thread. There is no rescan, so
		// it does nothing before the first scan completes.
		var ws = Workspace;
		if (ws == null)
			return;

		AppHost.Invoke(() => PopulateVisualGDBWorkspace(ws, null, false));
	}

	public DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string file)
	{
		ParsedVitisWorkspace.ParsedApp decl = null;
		var ws = Workspace;
		if (ws == null)
			return null;

		// Finds the first app that lists the file. decl stays null when no app owns it, and the
		// single context then offers all apps with nothing preselected.
		foreach (var app in ws.Apps)
		{
			foreach (var src in app.GetAllSourceFiles())
				if (PathHelper.PathsEqual(src, file))
				{
					decl = app;
					break;
				}

			if (decl != null)
				break;
		}

		return new DiscoveredHeaderDirectoryAddContext[]
		{
			new DiscoveredHeaderDirectoryAddContext.SpecificTarget(DiscoveredHeaderDirectoryAddContext.TargetType.Application, ws.Apps.ToArray(), decl)
		};
	}

	public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> entries, DiscoveredHeaderDirectoryAddContext context)
	{
		// Only a SpecificTarget context holding a parsed app is accepted; anything else throws.
		var appDecl = (context as DiscoveredHeaderDirectoryAddContext.SpecificTarget)?.SelectedTarget as ParsedVitisWorkspace.ParsedApp ?? throw new Exception("Invalid app");

		foreach (var e in entries)
		{
			// Each folder is made relative to the app's base folder and converted to the Eclipse
			// form before being appended to the app's include-path list through XSCT. LaunchXsct
			// runs, and registers platforms, once per entry.
			var xilinxPath = PathHelper.GetRelativePath(appDecl.BaseDirectory, e.OriginalDirectory, false).Replace('\\', '/');
			LaunchXsct().Properties.AddValue(appDecl.Name, "include-path", XsctEngine.ValueKind.List, FormatEclipsePath(xilinxPath, true));
		}
		RefreshWorkspace(ReloadMode.Normal);
	}

	public IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] headers, bool directIncludesOnly)
	{
		// A tip is offered only for a non-empty header list and a workspace in which some domain
		// BSP reports missing includes.
		if (!headers.IsNullOrEmpty())
		{
			var ws = Workspace;
			if (ws != null)
			{
				if (ws.AllDomains.FirstOrDefault(d => d.BSP?.IsMissingIncludes ?? false) != null)
				{
					// Created once and reused, so repeated lookups return the same tip until
					// PopulateVisualGDBWorkspace dismisses it.
					if (m_UserReactionHandler == null)
						m_UserReactionHandler = new BspRegenerationTip(this);
					return m_UserReactionHandler;
				}
			}
		}
		return null;
	}

	protected override void OnAfterLoad()
	{
		// Queued on the UI thread and does not run inside this call.
		AppHost.Invoke(ApplyXSCTSuggestedBSPIDE);
		base.OnAfterLoad();
	}

	readonly VisualGDBCoreBackend Backend;
	readonly ScratchStorage m_SessionStorage;
	readonly XilinxVitisProjectSubsystemSettings m_XilinxDSProjectSubsystemSettings;
	readonly VitisWorkspaceCommands m_Actions;
	/// <summary>
	/// Owned by this project. It is replaced on RestartXsct and disposed in Dispose.
	/// </summary>
	XsctEngine m_XSCT;
	Type m_SecondStageProjectType;
	ConfigurationOption m_ActiveConfiguration;
	INodeIdentity m_StartupApp;
	/// <summary>
	/// Replaced on every refresh, and also cleared by DisposeWorkspaceLoader.
	/// </summary>
	VitisWorkspaceScanner m_WorkspaceLoader;
	ParsedVitisWorkspace m_Workspace;
	BspRegenerationTip m_UserReactionHandler;

	bool IsAppIntendedForVisualGDB(INodeIdentity info)
	{
		// An exact, case-sensitive match of the node's display name against the saved startup app
		// name.
		return info.DisplayName == m_XilinxDSProjectSubsystemSettings.ProjectModeSettings.StartupAppName;
	}

	void ApplyXSCTSuggestedBSPIDE()
	{
		var ws = Workspace;
		if (ws != null)
			if (ws.AllDomains.FirstOrDefault(d => d.BSP?.IsMissingIncludes ?? false) != null)
				RefreshWorkspace(ReloadMode.ShowLog);
	}

	/// <summary>
	/// The name is only ever "Debug" or "Release"; the wrapped configuration supplies the platform
	/// name, which defaults to "VisualGDB".
	/// </summary>
	public class ConfigurationOption : ProjectConfiguration, IVitisConfiguration
	{
		readonly VisualGDBConfiguration m_Configuration;
		readonly string m_Name;

		public ConfigurationOption(bool debug, VisualGDBConfiguration configuration = null)
		{
			m_Configuration = configuration;
			m_Name = debug ? "Debug" : "Release";
		}

		public string ConfigName => m_Name;

		public string PlatformName => m_Configuration?.PlatformName ?? "VisualGDB";

		/// <summary>
		/// The lower-cased name is checked for "debug", so "Debug" gives true and "Release" gives
		/// false.
		/// </summary>
		public bool? IsDebugBuild => ConfigName?.ToLower()?.Contains("debug") ?? false;

		public bool MatchesAppConfiguration(ParsedVitisWorkspace.ParsedAppConfiguration configuration)
		{
			// Any value other than false counts as debug. App configurations are matched by the
			// suffix of their class.
			if (IsDebugBuild != false)
				return configuration.Class.EndsWith(".debug");
			return configuration.Class.EndsWith(".release");
		}

		public bool MatchesSystemConfiguration(ParsedVitisWorkspace.ParsedSystemConfiguration configuration)
		{
			// System configurations are matched by name, ignoring case.
			if (IsDebugBuild != false)
				return StringComparer.InvariantCultureIgnoreCase.Compare(configuration.Name, "Debug") == 0;
			return StringComparer.InvariantCultureIgnoreCase.Compare(configuration.Name, "Release") == 0;
		}
	}

	private class DebugContext : DebugContextBase, IAdvancedProjectDebugContext, IAdvancedProjectDebugService
	{
		readonly VitisProject m_Project;

		public DebugContext(VitisProject project)
		{
			m_Project = project;
		}

		public string StartupAppName => m_Project.StartupApp?.DebuggableCPUName;

		/// <summary>
		/// With no workspace parsed yet, a bootloader is assumed to be present.
		/// </summary>
		public bool HasBootloader => m_Project.Workspace?.HasBootloader ?? true;

		public XsctEngine GetEngine()
		{
			return m_Project.XsctEngine;
		}
	}

	/// <summary>
	/// Captures the workspace, configuration and version at populate time, so the code model
	/// reflects that snapshot.
	/// </summary>
	private class CodeModelBuilder : ICodeModelSource
	{
		readonly ParsedVitisWorkspace m_Workspace;
		readonly ConfigurationOption m_Configuration;
		readonly string m_VitisVersion;

		public CodeModelBuilder(ParsedVitisWorkspace workspace, ConfigurationOption configuration, string vitisVersion)
		{
			m_Workspace = workspace;
			m_Configuration = configuration;
			m_VitisVersion = vitisVersion;
		}

		public void AddSourceFiles(SourceFileCollector collector, Dictionary<string, bool> extensions)
		{
			foreach (var target in m_Workspace.AllTargets)
				foreach (var file in target.GetAllSourceFiles())
					if (extensions == null || extensions.GetOrDefault(Path.GetExtension(file)))
						collector.AddFile(new DocumentPath(file, null, default(bool?)), true);
		}

		ToolchainRecord CreateToolchain(VitisInstallation.ToolchainInfo info)
		{
			// Returns null when no toolchain folder was found, and the contexts then carry no
			// toolchain.
			if (info.ToolchainDir == null)
				return null;

			var source = new ToolchainSource.Other(info.ToolchainDir);
			var toolchain = new Toolchain();
			((ToolchainLoader)toolchain).ToolchainName = "Xilinx toolchain for " + info.Prefix;
			toolchain.BinaryDirectory = "bin";
			((ToolchainLoader)toolchain).GNUTargetID = info.Prefix;
			// Tool names are built from the prefix, so a prefix P gives P-gcc.exe, P-g++.exe and
			// P-gdb.exe under "bin".
			toolchain.GCCExecutable = info.Prefix + "-gcc.exe";
			toolchain.GXXExecutable = info.Prefix + "-g++.exe";
			toolchain.GDBExecutable = info.Prefix + "-gdb.exe";
			((ToolchainLoader)toolchain).ToolchainID = "com.xilinx.vitis." + info.Prefix;
			return new ManagedToolchain(new LoadedToolchain(source, toolchain, false)).Evaluate(null, default(ToolchainEvaluationOptions));
		}

		public CodeModelResult BuildCodeModel(CFLAGSFilters filters, SourceFileCollector collector, Dictionary<string, bool> extensions, GalleRio.CppEngine.IntelliSenseSetupProgressObject progress, CodeSenseProfile profile)
		{
			progress?.UpdateProgress("Building code model...", -1d);
			var result = new CodeModelResult
			{
				Contexts = new List<CompilationContext>(),
				FileContexts = new Dictionary<string, CompilationContext>(),
				IsComplete = true,
				ReattachingMode = ExistingFileReattachingMode.Always
			};
			// Clang's own macros are suppressed for every file this source feeds.
			profile.SuppressClangMacros = true;

			var installation = VitisInstallation.Find(m_VitisVersion);
			foreach (var platform in m_Workspace.Platforms)
			{
				foreach (var group in platform.DomainGroups.EnsureNotNull())
				{
					foreach (var domain in group.Domains)
					{
						if (domain.BSP?.ProcessorDirectories != null)
						{
							// One toolchain is shared by every library context in the domain and
							// by its built-in app.
							var toolchain = CreateToolchain(installation.LookupToolchain(domain.BSP.ToolchainTarget));
							foreach (var dir in domain.BSP.ProcessorDirectories)
							{
								foreach (var lib in dir.Libraries)
								{
									if (lib.SourceFiles != null)
									{
										var context = CreateContext(lib, filters, result, toolchain, collector);
										if (context != null)
										{
											if (dir.IncludeDirectory?.FullPath != null)
												context.GetFlags().IncludeDirectories.Add(new CompilerSettings.IncludeDirectory { Kind = CompilerSettings.IncludeKind.Normal, FullPath = dir.IncludeDirectory.FullPath });
										}
									}
								}
							}
							if (domain.BuiltInApp != null)
								CreateContext(domain.BuiltInApp, filters, result, toolchain, collector);
						}
					}
				}
			}

			foreach (var app in m_Workspace.Apps)
			{
				var toolchainTarget = m_Workspace.LookupToolchainForApp(app);
				var toolchain = CreateToolchain(installation.LookupToolchain(toolchainTarget));
				var context = CreateContext(app, filters, result, toolchain, collector);
				if (context != null && app.Configurations != null)
				{
					// With no active configuration nothing matches, so the app's first
					// configuration is used.
					var cfg = app.Configurations.FirstOrDefault(MatchesConfiguration);
					if (cfg == null)
						cfg = app.Configurations.FirstOrDefault();
					if (cfg != null)
					{
						var flags = context.GetFlags();
						foreach (var dir in cfg.IncludeDirectories)
						{
							// Include folders that cannot be normalized are dropped silently.
							var path = PathHelper.TryNormalize(dir);
							if (path != null)
								flags.IncludeDirectories.Add(new CompilerSettings.IncludeDirectory { Kind = CompilerSettings.IncludeKind.Normal, FullPath = path });
						}
						foreach (var macro in cfg.PreprocessorMacros)
							flags.Macros.Add(CompilerSettings.PreprocessorMacro.Parse(macro, false));
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Include folders are resolved against the target's base folder. The context is registered
		/// before files are mapped to it.
		/// </summary>
		static CompilationContext CreateContext(ParsedVitisWorkspace.ParsedTarget target, CFLAGSFilters filters, CodeModelResult result, ToolchainRecord toolchain, SourceFileCollector collector)
		{
			var context = new CompilationContext(filters) { Toolchain = toolchain };
			var flags = context.GetFlags();
			foreach (var dir in target.RelativeIncludeDirs)
				flags.IncludeDirectories.Add(new CompilerSettings.IncludeDirectory { Kind = CompilerSettings.IncludeKind.Normal, FullPath = Path.Combine(target.BaseDirectory, dir) });
			foreach (var macro in target.PreprocessorMacros)
				flags.Macros.Add(CompilerSettings.PreprocessorMacro.Parse(macro, false));

			result.Contexts.Add(context);
			foreach (var file in target.GetAllSourceFiles())
			{
				if (collector != null)
					collector.AddFile(new DocumentPath(file, null, default(bool?)), true);
				// A file listed by several targets ends up mapped to the context of the last
				// target processed.
				result.FileContexts[file] = context;
			}
			return context;
		}

		public bool IsHeaderExcluded(string file)
		{
			// No header is ever excluded from the code model.
			return false;
		}

		bool MatchesConfiguration(ParsedVitisWorkspace.ParsedAppConfiguration configuration)
		{
			return m_Configuration?.MatchesAppConfiguration(configuration) ?? false;
		}
	}
}
