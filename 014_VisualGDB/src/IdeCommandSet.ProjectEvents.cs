/*
 * Wires the VisualGDB command set into Visual Studio and keeps IDE tool windows in step with the
 * current startup project. Registration methods add menu, toolbar and context commands to the
 * package command manager. OnStartupStateChanged then shows or hides the coverage, memory, report
 * and tracing windows for each new startup project. Nested helpers listen for project-load and
 * solution-build events and pass them to the owning IdeCommandSet. They share its ValidationBatch,
 * ProjectLoadDepth and ProjectLoadNotifier. Other helpers bind GDB console windows to debug
 * sessions, adapt the IDE for portable GUI code, and host trace-viewing sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using BSPEngine;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using GardaTec;
using ZalmeZa.Building;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.BuildLog;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.VisualGDBSettings;
using VisualGDB.VSPackage;
using VisualGDBExtensibility;

internal partial class IdeCommandSet : CommandBase, IDisposable
{
	/// <summary>
	/// Static, so a single instance is shared by every IdeCommandSet and every command that reads
	/// it.
	/// </summary>
	internal static CommandSharedState SharedState = new CommandSharedState();

	/// <summary>
	/// Stored in retryCount. DocumentEventWatcher.OnProjectsLoaded raises it by one each time a
	/// batch solution load ends; the setter stays private because only this class and its nested
	/// types change it.
	/// </summary>
	public int ProjectLoadDepth
	{
		get { return retryCount; }
		private set { retryCount = value; }
	}

	/// <summary>
	/// Adds the main-menu commands, each built with this instance as its owner. Some instances are
	/// also kept in fields, such as buildTracker, so other code in the class can reach them after
	/// registration.
	/// </summary>
	void RegisterMainCommands(VisualGDBPackageCommon package)
	{
		package.CommandManager.AddCommand(new LaunchGDBProject(this));
		package.CommandManager.AddCommand(new LaunchGDBProjectWithoutDebugging(this));
		package.CommandManager.AddCommand(new DeployProjectOutput(this));
		package.CommandManager.AddCommand(new AttachToEmbeddedProject(this));
		package.CommandManager.AddCommand(new LaunchCMakeDebugger(this));
		package.CommandManager.AddCommand(new GDBProjectProperties(this));
		package.CommandManager.AddCommand(new CustomGDBSession(this));
		package.CommandManager.AddCommand(new QuickDebugCMake(this));
		package.CommandManager.AddCommand(new DebugCustomAPKFile(this));
		package.CommandManager.AddCommand(new AboutVisualGDB(this));
		package.CommandManager.AddCommand(new ManageEmbeddedTools(this));
		package.CommandManager.AddCommand(new ManageSourceCache(this));
		package.CommandManager.AddCommand(new ManageSavedHosts(this));
		package.CommandManager.AddCommand(new ManageSharedFolders(this));
		package.CommandManager.AddCommand(new ManageSavedHostsToolbar(this));
		package.CommandManager.AddCommand(new ManageSourceCacheToolbar(this));
		package.CommandManager.AddCommand(new QuickProjectImport(this));
		package.CommandManager.AddCommand(new ManageTeamSettings(this));
		package.CommandManager.AddCommand(new ManageArduinoSettings(this));
		package.CommandManager.AddCommand(new NewWindowsConfiguration(this));
		package.CommandManager.AddCommand(new NewLinuxConfiguration(this));
		package.CommandManager.AddCommand(new GDBStartupProjectProperties(this));


		package.CommandManager.AddCommand(new AndroidSDKManager(this));
		package.CommandManager.AddCommand(new AndroidAVDManager(this));
		package.CommandManager.AddCommand(new AndroidDeploy(this));
		package.CommandManager.AddCommand(new AndroidDebug(this));
		package.CommandManager.AddCommand(new AndroidDebugStartup(this));
		package.CommandManager.AddCommand(new AndroidDisableSourceQuery(this));
		package.CommandManager.AddCommand(new AndroidDebugDeployed(this));
		package.CommandManager.AddCommand(new AndroidLaunch(this));
		package.CommandManager.AddCommand(new AndroidRemove(this));
		package.CommandManager.AddCommand(buildTracker = new AndroidViewLog(this));
		package.CommandManager.AddCommand(new OpenAndroidFileManager(this));
		package.CommandManager.AddCommand(new AndroidOpenShell(this));
		package.CommandManager.AddCommand(new AndroidSettings(this));
		package.CommandManager.AddCommand(new AndroidFrameworks(this));
		package.CommandManager.AddCommand(new AndroidCompatCenter(this));

		// If the text from the prefix helper is not an integer, TryParse leaves dteVersion at 0.
		// LaunchPerformanceSession then receives 0 rather than failing.
		int dteVersion;
		// GetPrefix is given '.' as the separator, so only the leading part of the DTE version
		// string is parsed.
		int.TryParse(TracePathParser.GetPrefix(Dte.Version, '.', null), out dteVersion);
		package.CommandManager.AddCommand(new LaunchPerformanceSession(this, dteVersion));
		package.CommandManager.AddCommand(new RecordIntegrationTest(this));
		package.CommandManager.AddCommand(new ArduinoCommand(this, CommandIds.cidOpenArduinoTerminal, project => project.LaunchSerialConsoleFromMainMenu()));
		package.CommandManager.AddCommand(new ArduinoCommand(this, CommandIds.cidFindArduinoBoard, SaveDocumentsAndApply));
		package.CommandManager.AddCommand(new ArduinoCommand(this, CommandIds.cidArduinoSettings, project => project.AdvancedSettings()));

		package.CommandManager.AddCommand(new ESPIDFCommand(this, CommandIds.cidOpenEspIdfTerminal, project => project.LaunchSerialConsoleFromMainMenu()));
		package.CommandManager.AddCommand(new ESPIDFCommand(this, CommandIds.cidFindESPIDFBoard, SaveDocumentsAndApplyStatus));
		package.CommandManager.AddCommand(new ESPIDFCommand(this, CommandIds.cidEspIdfSettings, project => project.AdvancedSettings()));

		package.CommandManager.AddCommand(new ShowCppEngineStatus(this));
		package.CommandManager.AddCommand(new ShowDiagnosticsConsole(this));

		package.CommandManager.AddCommand(new OpenRemoteFile(this));
		package.CommandManager.AddCommand(new ExportProjectTemplate(this));

		package.CommandManager.AddCommand(new OpenCSVFile(this));

		package.CommandManager.AddCommand(new ManageQemuVMs(this));


		package.CommandManager.AddProjectCommand(this, CommandGroup.cidContextDebugProject, commands => commands.DebugProjectContext());
		package.CommandManager.AddProjectCommand(this, CommandGroup.cidContextPackageSourceCoveredRun, commands => commands.DebugProjectWithCoverageContext());
		package.CommandManager.AddProjectCommand(this, CommandGroup.cidContextPackageSourceCoverage, commands => commands.DebugCoverageSnapshotsContext());
		package.CommandManager.AddProjectCommand(this, CommandGroup.cidContextLaunchBaremetal, commands => commands.LaunchProjectContext());
	}

	/// <summary>
	/// Registers commands shown in project, file and folder context menus. The four
	/// ContextSSHConsole entries cover each pairing of target machine (deployment or build) with
	/// project kind (GUID-based or folder).
	/// </summary>
	void RegisterContextCommands(VisualGDBPackageCommon package)
	{
		package.CommandManager.AddContextCommand(new GDBContextProjectProperties(this));
		package.CommandManager.AddContextCommand(new OpenSerialTerminalContext(this));
		package.CommandManager.AddContextCommand(new ContextSSHConsole(this, ContextCommandIds.cidSshConsole, SshConsoleTarget.DeploymentMachine, CommonSettings.ProjectScopeFilter.GUIDProject));
		package.CommandManager.AddContextCommand(new ContextSSHConsole(this, ContextCommandIds.cidSshConsoleBuildMachine, SshConsoleTarget.BuildMachine, CommonSettings.ProjectScopeFilter.GUIDProject));
		package.CommandManager.AddContextCommand(new ContextSSHConsole(this, CommandGroup.cidFolderSshConsole, SshConsoleTarget.DeploymentMachine, CommonSettings.ProjectScopeFilter.FolderProject));
		package.CommandManager.AddContextCommand(new ContextSSHConsole(this, CommandGroup.cidFolderSshConsoleBuildMachine, SshConsoleTarget.BuildMachine, CommonSettings.ProjectScopeFilter.FolderProject));
		package.CommandManager.AddContextCommand(new GDBContextViewLog(this));
		package.CommandManager.AddContextCommand(new ContextLaunchWithoutDebugging(this));
		package.CommandManager.AddContextCommand(new DebugCrashDump(this));

		package.CommandManager.AddMenuCommand(new ContextDebugActiveProject(this, false).GetCommand());
		package.CommandManager.AddMenuCommand(new ContextDebugActiveProject(this, true).GetCommand());
		package.CommandManager.AddMenuCommand(new FileAndFolderContextMenu(this, false).GetCommand());
		package.CommandManager.AddMenuCommand(new FileAndFolderContextMenu(this, true).GetCommand());

		package.CommandManager.AddContextCommand(new ImportFolderRecursively(this));
		package.CommandManager.AddContextCommand(new ShowIntelliSenseErrorsCommand(this));

		package.CommandManager.AddContextCommand(stepOverInterruptsCommand = new StepOverInterrupts(this));
		package.CommandManager.AddContextCommand(restartDeviceCommand = new RestartEmbeddedDevice(this));

		package.CommandManager.AddContextCommand(new ConvertProjectToMSBuild(this));
		package.CommandManager.AddContextCommand(addLiveVariableCommand = new AddLiveVariableCmd(this));
		package.CommandManager.AddContextCommand(addVisualWatchCommand = new AddVisualWatch(this));
	}

	/// <summary>
	/// Registers commands that the command manager treats as optional, gathered from the
	/// tool-window, debugger-window and custom-shortcut providers.
	/// </summary>
	void RegisterProjectCommands(VisualGDBPackageCommon package)
	{
		package.CommandManager.RegisterOptionalCommands(new ToolWindowCommands(this).GetCommands());
		package.CommandManager.RegisterOptionalCommands(new DebuggerWindowCommands(this).GetCommands());
		package.CommandManager.RegisterOptionalCommands(new CustomShortcutList(this).CreateCommand());
	}

	/// <summary>
	/// Runs when the startup project changes, or when its kind or settings change. Each window
	/// update sits in its own try block, so a failure in one never stops the later ones.
	/// </summary>
	protected override void OnStartupStateChanged(ProjectKind kind, VisualGDBProjectSettings2 settings, string file)
	{
		// The base class updates its own startup state before the windows here are adjusted.
		base.OnStartupStateChanged(kind, settings, file);

		// Errors while restoring the output pane are swallowed. This step only preserves focus and
		// must not block the window updates below.
		try
		{
			// Reads the active output pane first, so that the same pane can be activated again
			// after the project-active flag changes.
			var vsw = PackageCommon.VSOutputWindow;
			Guid guid = Guid.Empty;
			(vsw as IVsOutputWindow2)?.GetActivePaneGUID(out guid);

			// The command router counts any kind other than None as an active project.
			CommandRouter.SetProjectActive(kind != ProjectKind.None);
			// An empty GUID means no pane was active, or the window does not support
			// IVsOutputWindow2, so nothing is reactivated.
			if (guid != Guid.Empty)
			{

				if (ErrorHandler.Succeeded(vsw.GetPane(ref guid, out var pgui)) && pgui != null)
					pgui.Activate();
			}
		}
		catch { };

		// The coverage viewer needs both a debug setup whose type supports coverage and the
		// Advanced Analysis edition. A null settings object passes null Debug to the check.
		if (StartupProjectWithCoverage.IsCoverageSupportedByProjectType(settings?.Debug) && EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
		{
			Diagnostics2.Log.Info("showing coverage report viewer...");
			codeCoverageWindow.ShowForReason(CodeCoverageActivationReason.DebuggerActivated, tc => tc.OnCurrentProjectChanged());
		}
		else
		{
			Diagnostics2.Log.Info("hiding coverage report viewer...");
			codeCoverageWindow.Disable();
		}

		try
		{
			// The memory explorer gets the new settings as its context only for embedded projects;
			// for every other kind it is disabled.
			if (ProjectKindDetector.IsEmbeddedProject(settings))
				memoryExplorerWindow.ShowForReason(MemoryExplorerActivationReason.DebuggerActivated, x => x.SetContext(settings));
			else
				memoryExplorerWindow.Disable();
		}
		catch { }
		// Filled in the Linux branch when a startup project exists. The tracing step below reuses
		// it instead of wrapping the project a second time.
		var props = null as IProjectHandle;

		try
		{
			// Profiling reports are offered only for Linux projects. For other kinds the report
			// controller is reset and the window deactivated.
			if (settings?.Project is LinuxProjectSubsystem)
			{
				var anyApplicableReportExists = false;
				try
				{
					var startupProject = StartupProject;
					if (startupProject != null)
					{
						props = WrapProject(startupProject, true);
						// Stops at the first locator that reports data for the project. Exceptions
						// while looking are swallowed, so the flag stays false and the window
						// opens with the CurrentProjectChanged reason.
						foreach (var locator in ExtensionHost.ServiceLocator.GetBackendManager().GetAllProjectReportLocators().EnsureNotNull())
							if (locator.HasReportsForProject(props))
							{
								anyApplicableReportExists = true;
								break;
							}
					}
				}
				catch { };

				// Example: when one locator has reports the reason is BuildResultsShown, otherwise
				// CurrentProjectChanged. In both cases the controller is reset once the window is
				// shown.
				profilingReportsWindow.ShowForReason(anyApplicableReportExists ? ProjectReportsActivationReason.BuildResultsShown : ProjectReportsActivationReason.CurrentProjectChanged, c => c.Controller.Reset());
			}
			else
			{
				profilingReportsWindow.GetControl()?.Controller?.Reset();
				profilingReportsWindow.Deactivate();
			}
		}
		catch (Exception ex) { Diagnostics2.Log.Error(ex, "failed to update project report list"); }

		try
		{
			// WrapProject is called with throwIfNull false, so props stays null when there is no
			// startup project instead of throwing.
			if (props == null)
				props = WrapProject(StartupProject, false);

			// Starts from the debug settings as saved. It is replaced below by the engine the
			// evaluator resolves from the project path and target file, when that evaluation
			// succeeds.
			var debugMode = settings?.Debug;

			if (props != null && settings != null)
			{
				try
				{
					var di = props.GetDebugInfo();
					debugMode = DebugPropertyEvaluationEngine.Evaluate(settings, di.ProjectPath, di.TargetFile,
						null).Engine;
				}
				catch { }
			}

			// The tracing GUI is bound only when the resolved debug engine's extension reports
			// tracing enabled and the Advanced Analysis edition is available. Otherwise
			// EventBridge is cleared with two nulls.
			if ((SettingsLoader.TryGetExtension<TraceCollectingDebugger>(debugMode, true)?.IsTracingEnabled(debugMode) ?? false) && EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
				EventBridge.Update(settings, props);
			else
				EventBridge.Update(null, null);
		}
		catch (Exception ex) { Diagnostics2.Log.Error(ex, "failed to update tracing GUI"); }
	}

	/// <summary>
	/// Builds a launch context from the project's settings file. It falls back to default Windows,
	/// dummy-build and local-debug settings when the file does not exist or loading throws; a
	/// failure is logged but never rethrown.
	/// </summary>
	internal ProjectLaunchContext LoadProjectSettings(Project project)
	{
		try
		{
			var set = ProjectDescriptor.LoadFileInfo(ProjectFinder.FindSettingsFile(project, true, null));
			if (set.SettingsFileExists)
				return new ProjectLaunchContext(SettingsLoader.LoadSettings(set), null, LaunchOptionsFactory.Create(WrapProject(project, true), false), false, null, BuildMode.Default, null);
		}
		catch (Exception ex) { Diagnostics2.Log.Error(ex, "failed to load settings for " + project.FullName); }

		var ProjPath = Path.GetDirectoryName(project.FullName);
		// The fallback settings path is tmp.vgdbsettings in the project file's directory. Example:
		// C:\Proj\App.vcxproj gives C:\Proj\tmp.vgdbsettings.
		return new ProjectLaunchContext(new VisualGDBProjectSettings2(Path.Combine(ProjPath, "tmp.vgdbsettings"))
		{
			Project = new WindowsProjectSubsystemSettings(),
			Build = new DummyBuildSubsystemSettings(),
			Debug = new LocalDebugSubsystemSettings(),
		}, null, LaunchOptionsFactory.Create(WrapProject(project, true), false), false, null, BuildMode.Default, null);
	}

	/// <summary>
	/// Runs load-time checks for one project. A DTE project takes precedence over a solution
	/// project entry, and nothing happens if both are null.
	/// </summary>
	void OnProjectLoaded(Project project, SolutionProjectInfo solutionProject, ValidationBatch batch)
	{
		// Checks are skipped while pendingCount is nonzero or solution updates are suspended, so
		// projects loaded during those periods are never validated.
		if (pendingCount != 0 || (SolutionUpdater.SuspendCount != 0))
			return;


		ProjectLoadedValidator validator;
		if (project != null)
			validator = new ProjectLoadedValidator.DteProjectValidator(WrapProject(project, true), batch);
		else if (solutionProject != null)
			validator = new ProjectLoadedValidator.SolutionProjectValidator(solutionProject, batch);
		else
			return;

		// The validator is disposed whether Run succeeds or throws. Exceptions are logged, so one
		// failing project does not stop later loads.
		using (validator)
		{
			try { validator.Run(); }
			catch (Exception ex) { Diagnostics2.Log.Error(ex, "load-time project checks failed"); }
		}
	}

	/// <summary>
	/// Returns the stored answer without prompting when current is Yes or No. Any other value shows
	/// a Yes/No box.
	/// </summary>
	public static bool ShowYesNoPrompt(YesNoAsk current, string prompt, Action<YesNoAsk> save)
	{
		switch (current)
		{
			case YesNoAsk.Yes:
				return true;
			case (YesNoAsk.No):
				return false;
		}

		var checkbox = false;
		var result = AdvancedMessageBox.Show(ExtensionHost.GetGUIService(), prompt, "VisualGDB", CommonMessageBoxImageType.Question, "Do not show this message again", ref checkbox, CommonDialogResult.Yes, CommonDialogResult.No) == CommonDialogResult.Yes;
		// Example: the user ticks the checkbox and clicks No, so save receives No and package
		// settings are saved. Later calls with No then return false without a prompt.
		if (checkbox)
		{
			save?.Invoke(result ? YesNoAsk.Yes : YesNoAsk.No);
			ExtensionHost.ServiceLocator.GetPackageSettings().Save();
		}
		return result;
	}

	/// <summary>
	/// Gives the handle from the host project's loaded project when the DTE object is a
	/// VirtualProjectNode and such a handle exists. Otherwise it wraps the DTE project in an
	/// IntegrationTestContext.
	/// </summary>
	internal IProjectHandle WrapProject(Project project, bool throwIfNull = true)
	{
		if (project == null)
		{
			if (!throwIfNull)
				return null;
			throw new ArgumentNullException("Cannot wrap null project");
		}

		var node = project.Object as VirtualProjectNode;
		if (node != null)
		{
			var loadedProject = node.HostProject?.GetLoadedProject();
			var handle = loadedProject == null ? null : ProjectHandleFactory.FromLoadedProject(loadedProject);
			if (handle != null)
				return handle;
		}
		return new IntegrationTestContext(this, project);
	}

	/// <summary>
	/// Resolves launch options for the named project in the active package's DTE and serializes
	/// them to XML. The engine and port-supplier GUIDs are fixed values returned through the out
	/// parameters. An unknown project name throws.
	/// </summary>
	public static string SaveProjectToXml(string projectName, string configuration, out Guid engineGuid, out Guid portSupplierGuid)
	{
		engineGuid = new Guid("36C2842E-BEE8-400b-89B6-1C881FDB778D");
		portSupplierGuid = new Guid("E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E");
		var project = ProjectFinder.FindProjectByName(VisualGDBPackageCommon.ProvideActiveInstance(false, null).DTE, projectName);
		if (project == null)
			throw new Exception("Project not found: " + projectName);
		return XmlTools.SaveObjectToString(LaunchOptionsResolver.ResolveLaunchOptions(VisualGDBPackageCommon.ProvideActiveInstance(false, null).EnsureAddInIsInitialized(false), project, null), new Type[0]);
	}

	/// <summary>
	/// Saves every open document before Apply, so the Arduino project acts on current file contents
	/// rather than on stale copies on disk.
	/// </summary>
	void SaveDocumentsAndApply(ArduinoProject project)
	{
		Dte.Documents.SaveAll();
		project.Apply(true);
	}

	void SaveDocumentsAndApplyStatus(EspIdfProject project)
	{
		Dte.Documents.SaveAll();
		project.Apply(true);
	}

	/// <summary>
	/// Hosts one GDB console tool window and links it to the console stream of the active debug
	/// session.
	/// </summary>
	internal class ConsoleToolWindowHost<WindowType> : ToolWindowHost<GdbConsoleControl, WindowType, ConsoleActivationReason> where WindowType : ControlToolWindowBase<GdbConsoleControl>
	{
		/// <summary>
		/// The console type this host serves, set by Bind. ApplyState ignores callbacks for any
		/// other type.
		/// </summary>
		ViewKind.ConsoleType activationReason;
		readonly IdeCommandSet owner;
		/// <summary>
		/// The last binding kept for reuse by ActivateWindow. It stays at its default, with a null
		/// CommandSet, unless consoles are combined.
		/// </summary>
		ConsoleSessionBinding currentBinding;

		public ConsoleToolWindowHost(ThreadMarshaller marshaller, IdeCommandSet owner, CommandGroup command, bool needProjectInitialization = false) : base(marshaller, owner.PackageCommon, command, needProjectInitialization)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Must be called before the host is used, because the handler reads activationReason to
		/// choose the session stream.
		/// </summary>
		internal void Bind(ViewKind.ConsoleType type)
		{
			activationReason = type;
			CloseRequested += OnConsoleActivated;
		}

		/// <summary>
		/// Clears the stored binding and returns false when no debug session is present. Otherwise
		/// ApplyState is queued for later availability and also run at once with the current
		/// command set.
		/// </summary>
		private bool OnConsoleActivated(SessionContext context, ActivationContext ownerProject, DebugSession debugProject)
		{
			if (activationReason == ViewKind.ConsoleType.Program)
				owner.CommandRouter.AttachProgramConsole();
			currentBinding = default(ConsoleSessionBinding);

			var serviceDebuggerSession = debugProject?.GetDebugSession();
			if (serviceDebuggerSession == null)
				return false;

			serviceDebuggerSession.RunWhenAvailable(ApplyState);
			var cs1 = serviceDebuggerSession.GetCommandSet(activationReason);
			ApplyState(activationReason, cs1);

			return true;
		}

		/// <summary>
		/// With combined consoles the binding is stored and this window is disabled. With separate
		/// consoles the window is shown when a command set exists and disabled when it is null.
		/// </summary>
		void ApplyState(ViewKind.ConsoleType type, ConsoleSessionBinding cs)
		{
			if (type == activationReason)
			{
				if (!ConsoleWindowSet.SeparateConsoleWindows)
					currentBinding = cs;

				if (cs.CommandSet == null || !ConsoleWindowSet.SeparateConsoleWindows)
					Disable();
				else
					ShowForReason(ConsoleActivationReason.CommandSetIdentified, w => w.SetGDBSession(cs.CommandSet, false, cs.GDBClientHandle));
			}
		}

		/// <summary>
		/// Shows the window only when a stored binding has a command set. RestoreWindow then
		/// reattaches that session's console to the control.
		/// </summary>
		public void ActivateWindow(ConsoleActivationReason reason)
		{
			if (currentBinding.CommandSet != null)
				ShowToolWindow(RestoreWindow, ToolWindowActivationMode.CanTakeFocusIfNotAlreadyVisible);
		}

		private void RestoreWindow(GdbConsoleControl x) { x.SetGDBSession(currentBinding.CommandSet, false, currentBinding.GDBClientHandle); }
	}

	/// <summary>
	/// The three console hosts are reference types, so copies of this struct share the same host
	/// objects.
	/// </summary>
	private struct ConsoleWindowSet
	{
		public ConsoleToolWindowHost<ProgramConsoleToolWindow> programConsole;
		public ConsoleToolWindowHost<GDBServerConsoleToolWindow> gdbServerConsole;
		public ConsoleToolWindowHost<VirtualGDBOutputToolWindow> virtualGdbOutput;

		/// <summary>
		/// Read from package settings on each access, so a change to the combined-console option
		/// applies on the next session callback.
		/// </summary>
		public static bool SeparateConsoleWindows => !ExtensionHost.ServiceLocator.GetPackageSettings().Common.GUI.UseCombinedConsoleWindow;

		/// <summary>
		/// Binds each host to its console type before adding it as a session listener. A host added
		/// unbound would filter on the default console type.
		/// </summary>
		public void AddToolWindows(List<ISessionListener> tw)
		{
			programConsole.Bind(ViewKind.ConsoleType.Program);
			gdbServerConsole.Bind(ViewKind.ConsoleType.GDB);
			virtualGdbOutput.Bind(ViewKind.ConsoleType.Output);
			tw.Add(programConsole);
			tw.Add(gdbServerConsole);
			tw.Add(virtualGdbOutput);
		}

		public void ShowConsoles(ConsoleActivationReason a)
		{
			programConsole.ActivateWindow(a);
			gdbServerConsole.ActivateWindow(a);
			virtualGdbOutput.ActivateWindow(a);
		}
	}

	/// <summary>
	/// Collects projects loaded during one solution load into a shared ValidationBatch and
	/// completes it when the load ends.
	/// </summary>
	class DocumentEventWatcher : IDisposable
	{
		readonly IdeCommandSet owner;
		/// <summary>
		/// Created lazily by the first project-loaded event and shared by every later one until the
		/// batch is completed or the solution closes.
		/// </summary>
		ValidationBatch loadContext;

		public DocumentEventWatcher(IdeCommandSet package)
		{
			owner = package;
			owner.PackageCommon.ProjectLoadMonitor.OnSolutionClosing += ResetLoadContext;
			owner.PackageCommon.ProjectLoadMonitor.OnBatchSolutionLoadEnded += OnProjectsLoaded;
			owner.PackageCommon.ProjectLoadMonitor.OnProjectLoaded += OnProjectAdded;
			owner.PackageCommon.ProjectLoadMonitor.OnProjectSubsystemProcessed += OnSolutionProjectLoaded;
		}

		private void OnSolutionProjectLoaded(ProjectReference obj)
		{
			if (obj is SolutionProjectInfo cps)
			{
				if (loadContext == null)
					loadContext = new ValidationBatch();
				owner.OnProjectLoaded(null, cps, loadContext);
			}
		}

		void OnProjectAdded(Project project)
		{
			if (loadContext == null)
				loadContext = new ValidationBatch();
			owner.OnProjectLoaded(project, null, loadContext);
		}

		/// <summary>
		/// The batch completes only while activeOperationCount is zero. Otherwise it is kept, so
		/// projects loaded afterwards join the same batch.
		/// </summary>
		void OnProjectsLoaded()
		{
			owner.ProjectLoadDepth++;
			if (owner.activeOperationCount == 0)
			{
				loadContext?.Complete();
				loadContext = null;
			}
		}

		/// <summary>
		/// Drops the batch without completing it, so a closing solution's pending checks are never
		/// finished.
		/// </summary>
		private void ResetLoadContext()
		{
			loadContext = null;
		}

		/// <summary>
		/// Removes all four handlers added in the constructor, so the load monitor no longer holds
		/// this watcher or calls into its owner.
		/// </summary>
		public void Dispose()
		{
			owner.PackageCommon.ProjectLoadMonitor.OnSolutionClosing -= ResetLoadContext;
			owner.PackageCommon.ProjectLoadMonitor.OnBatchSolutionLoadEnded -= OnProjectsLoaded;
			owner.PackageCommon.ProjectLoadMonitor.OnProjectLoaded -= OnProjectAdded;
			owner.PackageCommon.ProjectLoadMonitor.OnProjectSubsystemProcessed -= OnSolutionProjectLoaded;
		}
	}

	/// <summary>
	/// Forwards Visual Studio solution and project build events to the owner's ProjectLoadNotifier.
	/// </summary>
	class SolutionBuildManagerBinding : IVsUpdateSolutionEvents2, IVsUpdateSolutionEvents, IDisposable
	{
		IdeCommandSet owner;
		IVsSolutionBuildManager buildManager;
		/// <summary>
		/// Returned by AdviseUpdateSolutionEvents and needed by Dispose to unsubscribe.
		/// </summary>
		uint adviseCookie;

		public SolutionBuildManagerBinding(IVsSolutionBuildManager buildManager, IdeCommandSet package)
		{
			owner = package;
			this.buildManager = buildManager;
			this.buildManager.AdviseUpdateSolutionEvents(this, out adviseCookie);
		}

		public int OnActiveProjectCfgChange(IVsHierarchy pIVsHierarchy)
		{
			owner.OnSolutionConfigurationChanged(pIVsHierarchy);
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Begin(ref int pfCancelUpdate)
		{
			owner.ProjectLoadNotifier.OnBuildBegin();
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Cancel()
		{
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Checks run in order: cancellation first, then success, then fModified. Example:
		/// fSucceeded 0, fModified 1, fCancelCommand 0 gives HadWarnings; all three 0 gives Failed.
		/// </summary>
		public int UpdateSolution_Done(int fSucceeded, int fModified, int fCancelCommand)
		{
			ProjectLoadNotifier.BuildCompletionReason reason;
			if (fCancelCommand != 0)
				reason = ProjectLoadNotifier.BuildCompletionReason.Cancelled;
			else if (fSucceeded != 0)
				reason = ProjectLoadNotifier.BuildCompletionReason.Success;
			else if (fModified != 0)
				reason = ProjectLoadNotifier.BuildCompletionReason.HadWarnings;
			else
				reason = ProjectLoadNotifier.BuildCompletionReason.Failed;

			// A new TaskListReader is passed so the notifier can read the Error List for this
			// build.
			owner.ProjectLoadNotifier.OnBuildCompleted(reason, new TaskListReader(owner.PackageCommon));
			return VSConstants.S_OK;
		}

		public int UpdateSolution_StartUpdate(ref int pfCancelUpdate)
		{
			return VSConstants.S_OK;
		}

		public void Dispose()
		{
			buildManager.UnadviseUpdateSolutionEvents(adviseCookie);
		}

		/// <summary>
		/// Reports the start of one project's build, keyed by the canonical name of its root item.
		/// Nothing is reported when there is no hierarchy or name.
		/// </summary>
		public int UpdateProjectCfg_Begin(IVsHierarchy pHierProj, IVsCfg pCfgProj, IVsCfg pCfgSln, uint dwAction, ref int pfCancel)
		{
			string Name = null;
			if (pHierProj != null)
				pHierProj.GetCanonicalName(VSConstants.VSITEMID_ROOT, out Name);

			SimpleBuildOperationType type;
			// The first bit tested wins, so an action with both bits set is reported as Deploy. An
			// action with neither is Build.
			if ((dwAction & 0x100000u) != 0)
				type = SimpleBuildOperationType.Deploy;
			else if ((dwAction & 0x400000u) != 0)
				type = SimpleBuildOperationType.Clean;
			else
				type = SimpleBuildOperationType.Build;

			if (Name != null)
				owner.ProjectLoadNotifier.OnBuildProjectBegin(Name, type);

			return VSConstants.S_OK;
		}

		/// <summary>
		/// Reports the end of one project's build, keyed by the same canonical name as the begin
		/// event. Any nonzero fSuccess counts as success.
		/// </summary>
		public int UpdateProjectCfg_Done(IVsHierarchy pHierProj, IVsCfg pCfgProj, IVsCfg pCfgSln, uint dwAction, int fSuccess, int fCancel)
		{
			string Name = null;
			if (pHierProj != null)
				pHierProj.GetCanonicalName(VSConstants.VSITEMID_ROOT, out Name);

			if (Name != null)
				owner.ProjectLoadNotifier.OnBuildProjectEnded(Name, fSuccess != 0);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Reads Error List items into SingleErrorEntry rows each time Tasks is read.
		/// </summary>
		class TaskListReader : IPerBuildIDEContext
		{
			VisualGDBPackageCommon package;

			public TaskListReader(VisualGDBPackageCommon package)
			{
				this.package = package;
			}

			public IEnumerable<SingleErrorEntry> Tasks
			{
				get
				{
					// Throws when the Error List service is unavailable, so callers get an
					// exception rather than an empty list.
					var errorList = package.GetService<SVsErrorList, IVsErrorList>();
					if (errorList == null)
						throw new Exception("Could not get VS task list");

					ErrorHandler.ThrowOnFailure((errorList as IVsTaskList).EnumTaskItems(out var items));
					var activeTasks = new IVsTaskItem[1];
					var fetched = new uint[1];
					var category = new VSTASKCATEGORY[1];
					var priority = new VSTASKPRIORITY[1];
					var rs = new List<SingleErrorEntry>();

					// Fetches one item per call. The loop ends on failure or when fewer than one
					// item comes back; null items are skipped.
					while (true)
					{
						if (ErrorHandler.Failed(items.Next(1, activeTasks, fetched)))
							break;
						if (fetched[0] != 1)
							break;
						if (activeTasks[0] == null)
							continue;
						// Items in the build-compile category are skipped. The rest become rows.
						if (ErrorHandler.Succeeded(activeTasks[0].Category(category)) && category[0] == VSTASKCATEGORY.CAT_BUILDCOMPILE)
							continue;


						var row = new SingleErrorEntry();
						activeTasks[0].get_Text(out row.Message);
						activeTasks[0].Document(out var Document);
						activeTasks[0].Line(out var line);
						activeTasks[0].Column(out var column);
						row.FragmentToHighlight = new FileLocationWithColumn(new DocumentPath(Document), Document, line, column);
						activeTasks[0].get_Priority(priority);
						// High priority maps to Error, normal to Warning and low to Comment. Any
						// other priority leaves Severity at its default.
						switch (priority[0])
						{
							case VSTASKPRIORITY.TP_HIGH:
								row.Severity = ParsedBuildMessageType.Error;
								break;
							case VSTASKPRIORITY.TP_NORMAL:
								row.Severity = ParsedBuildMessageType.Warning;
								break;
							case VSTASKPRIORITY.TP_LOW:
								row.Severity = ParsedBuildMessageType.Comment;
								break;
						}
						rs.Add(row);
					}
					return rs;
				}
			}
		}
	}

	/// <summary>
	/// Exposes Visual Studio services to portable GUI code through IGenericIDEWithGUI, backed by
	/// the DTE, the package and ExtensionHost.
	/// </summary>
	public class GenericIdeGuiAdapter : IGenericIDEWithGUI
	{
		private DTE dte;
		private VisualGDBPackageCommon package;
		readonly IGenericIDE ide;
		readonly WebClientWrapper webClient = new WebClientWrapper();
		readonly IStatusBarControl statusBar = new StatusBarStub();

		public GenericIdeGuiAdapter(DTE dte, VisualGDBPackageCommon package, IGenericProjectManager pm)
		{
			this.dte = dte;
			this.package = package;
			this.ide = pm;
			// Each request the wrapper makes gets the configured HTTP proxy, when one exists,
			// before it is sent.
			WebClient.AddRequestHandler(c => { var proxy = ExtensionHost.GetHttpProxy(); if (proxy != null) c.Proxy = proxy; });
		}

		public PortableGUIService GUIService => ExtensionHost.GetGUIService();

		public WebClientWrapper WebClient => webClient;

		public IGenericIDE IDE => ide;


		public IStatusBarControl StatusBar => statusBar;

		public IEnumColorManager TokenColors => ExtensionHost.GetGUIService().ThemingEngine.CommonColors;

		public void FocusOnActiveDocument()
		{
			dte.ActiveDocument?.Activate();
		}

		/// <summary>
		/// Opens the file through the diagnostics subsystem with the given line and column, where
		/// -1 is the default. It returns null, so callers get no document context.
		/// </summary>
		public IPersistentDocumentContext OpenFile(DocumentPath file, int line = -1, int column = -1, OpenFileMethod method = null)
		{
			ExtensionHost.ServiceLocator.GetDiagnosticsSubsystem().OpenSourceFileAndSelectLine(DocumentPathConverter.ToFilePath(file), line, column, OpenDocumentFlags.None);
			return null;
		}

		Ty ShowToolWindowPane<Ty>(ToolWindowActivationFlags flags) where Ty : ToolWindowPane
		{
			return package.ShowToolWindow<Ty>();
		}

		public IVirtualDocumentContext OpenVirtualDocument(VirtualDocumentFactory factory)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Satisfies IStatusBarControl; status text is discarded.
		/// </summary>
		private class StatusBarStub : IStatusBarControl
		{
			public void SetStatusText(string text, StatusBarIcon icon = null)
			{
			}
		}
	}

	internal partial class EventBridge2 : ITracingGUIHost, IDisposable
	{
		private IdeCommandSet host;
		private ReplaySessionHandle activeSession2;
		private DebugStopInfo activeSession;
		public readonly TraceDataViewHost Hub;
		/// <summary>
		/// Three slots, indexed by SessionSlot; StartTraceViewingSession fills the Replay slot.
		/// </summary>
		private DebugStopInfo[] sessionSlots = new DebugStopInfo[3];

		public EventBridge2(IdeCommandSet host)
		{
			this.host = host;
			Hub = new TraceDataViewHost(this);
		}

		/// <summary>
		/// Only trace-point and trace-data views open a window; any other view type does nothing.
		/// </summary>
		public void DisplayView(TraceViewState view)
		{
			var viewType = view.ViewType;
			if (viewType == TraceViewType.TracePoints)
				host.tracepointListWindow.ShowToolWindow((TracePointsToolControl control) => control.ShowView(view), view.ActivationMode);
			else if (viewType == TraceViewType.TraceData)
				host.traceDataWindow.ShowToolWindow((TraceDataToolControl control) => control.ShowView(view), view.ActivationMode);
		}

		/// <summary>
		/// Invalid locations are ignored. The default mode opens the file normally, other modes
		/// open it in preview, and the column is always -1.
		/// </summary>
		public void GoToLocation(FileAndLine location, LocationNavigationMode mode)
		{
			if (!location.IsValid)
				return;

			ExtensionHost.ServiceLocator.GetDiagnosticsSubsystem()?.OpenSourceFileAndSelectLine(location.File, location.Line, -1, mode == LocationNavigationMode.Default ? OpenDocumentFlags.None : OpenDocumentFlags.Preview);
		}

		/// <summary>
		/// Marks any previous replay handle as handed over and disposes it before attaching this
		/// host to the new session. At most one handle is active at a time.
		/// </summary>
		public IReplaySessionHandle StartTraceViewingSession(DebugStopInfo session)
		{
			activeSession2?.MarkHandedOver();
			ActionDisposable.DisposeAndClear(ref activeSession2);
			session.AttachGUIHost(this);
			SetSlot(SessionSlot.Replay, session as ITraceViewingSession);
			return activeSession2 = new ReplaySessionHandle(this, session);
		}
	}
}
