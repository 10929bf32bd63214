/*
 * Wires the add-in into Visual Studio by registering menu, context and toolbar commands with the
 * package's CommandManager. When the startup project changes, it shows or disables the coverage,
 * memory, report and tracing windows. Project-load events pass through CommandHandlers, which
 * gathers load-time checks into one ValidationBatch and completes it when the load monitor raises
 * BuildStarted with no pending builds. Solution build events arrive through BuildManagerHook,
 * which forwards each project's begin and end, and the overall outcome with the Error List items,
 * to projectLoadHandler. ConsoleWindowHost and ConsoleWindowSet send the session's program, GDB
 * server and virtual GDB consoles to their own tool windows, or hold them back in combined-console
 * mode. GuiHostImpl and ToolCommandSet expose IDE services such as file opening and trace views to
 * the backend.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.Theming;
using GardaTec;
using ZalmeZa.Building;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.BuildLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BSPEngine;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.Portable.ToolWindows;
using static VisualGDB.VisualGDBSettings;
using static VisualGDB.VisualGDBSettings.CommonSettings;
using VisualGDB.VSPackage;
using VisualGDB.Backend.Subsystems;

internal partial class AddIn : StartupProjectController, IDisposable
{
	/// <summary>
	/// Static, so every AddIn instance and every command created here sees the same
	/// CommandSharedState object.
	/// </summary>
	internal static CommandSharedState SharedState = new CommandSharedState();

	/// <summary>
	/// Anyone can read it, but only AddIn and its nested types can set it;
	/// CommandHandlers.OnLoadCompleted adds one to it for each BuildStarted event of the project
	/// load monitor.
	/// </summary>
	public int LoadNestingDepth
	{
		get { return loadNestingDepth; }
		private set { loadNestingDepth = value; }
	}

	/// <summary>
	/// Creates each top-level command with this AddIn as its owner and hands it to the package's
	/// CommandManager. AndroidLogCommand keeps a reference to the log command it registers. The
	/// Arduino and ESP-IDF entries each share one command class and differ only in command group
	/// and in the action they run.
	/// </summary>
	private void RegisterCommands(VisualGDBPackageCommon package)
	{
		package.CommandManager.RegisterItem(new LaunchGDBProject(this));
		package.CommandManager.RegisterItem(new LaunchGDBProjectWithoutDebugging(this));
		package.CommandManager.RegisterItem(new DeployProjectOutput(this));
		package.CommandManager.RegisterItem(new AttachToEmbeddedProject(this));
		package.CommandManager.RegisterItem(new LaunchCMakeDebugger(this));
		package.CommandManager.RegisterItem(new GDBProjectProperties(this));
		package.CommandManager.RegisterItem(new CustomGDBSession(this));
		package.CommandManager.RegisterItem(new QuickDebugCMake(this));
		package.CommandManager.RegisterItem(new DebugCustomAPKFile(this));
		package.CommandManager.RegisterItem(new StartTracingSession(this));
		package.CommandManager.RegisterItem(new AboutVisualGDB(this));
		package.CommandManager.RegisterItem(new ManageEmbeddedTools(this));
		package.CommandManager.RegisterItem(new ManageSourceCache(this));
		package.CommandManager.RegisterItem(new ManageSavedHosts(this));
		package.CommandManager.RegisterItem(new ManageSharedFolders(this));
		package.CommandManager.RegisterItem(new ManageSavedHostsToolbar(this));
		package.CommandManager.RegisterItem(new ManageSourceCacheToolbar(this));
		package.CommandManager.RegisterItem(new QuickProjectImport(this));
		package.CommandManager.RegisterItem(new ManageTeamSettings(this));
		package.CommandManager.RegisterItem(new ManageArduinoSettings(this));
		package.CommandManager.RegisterItem(new NewWindowsConfiguration(this));
		package.CommandManager.RegisterItem(new NewLinuxConfiguration(this));
		package.CommandManager.RegisterItem(new GDBStartupProjectProperties(this));
		package.CommandManager.RegisterItem(new AndroidSDKManager(this));
		package.CommandManager.RegisterItem(new AndroidAVDManager(this));
		package.CommandManager.RegisterItem(new AndroidDeploy(this));
		package.CommandManager.RegisterItem(new AndroidDebug(this));
		package.CommandManager.RegisterItem(new AndroidDebugStartup(this));
		package.CommandManager.RegisterItem(new AndroidDisableSourceQuery(this));
		package.CommandManager.RegisterItem(new AndroidDebugDeployed(this));
		package.CommandManager.RegisterItem(new AndroidLaunch(this));
		package.CommandManager.RegisterItem(new AndroidRemove(this));
		package.CommandManager.RegisterItem(AndroidLogCommand = new AndroidViewLog(this));
		package.CommandManager.RegisterItem(new OpenAndroidFileManager(this));
		package.CommandManager.RegisterItem(new AndroidOpenShell(this));
		package.CommandManager.RegisterItem(new AndroidSettings(this));
		package.CommandManager.RegisterItem(new AndroidFrameworks(this));
		package.CommandManager.RegisterItem(new AndroidCompatCenter(this));

		// vsVersion is parsed from the part of Dte.Version that GetPrefix returns for the '.'
		// separator. If that prefix is "17", vsVersion becomes 17. On any parse failure TryParse
		// sets it to 0, and that 0 is what LaunchPerformanceSession receives.
		int vsVersion;
		int.TryParse(KeyValueSplitter.GetPrefix(Dte.Version, '.', null), out vsVersion);
		package.CommandManager.RegisterItem(new LaunchPerformanceSession(this, vsVersion));
		package.CommandManager.RegisterItem(new RecordIntegrationTest(this));

		package.CommandManager.RegisterItem(new ArduinoCommand(this, CommandGroup.ArduinoLibraries, CommandLambdaCache.Instance2.DisableWindow));
		package.CommandManager.RegisterItem(new ArduinoCommand(this, CommandGroup.ArduinoUpload, SaveAllAndRunArduinoProject));
		package.CommandManager.RegisterItem(new ArduinoCommand(this, CommandGroup.ArduinoSerialMonitor, CommandLambdaCache.Instance2.StopProjectWindow));
		package.CommandManager.RegisterItem(new ESPIDFCommand(this, CommandGroup.EspIdfMenuConfig, CommandLambdaCache.Instance2.CloseReportWindow));
		package.CommandManager.RegisterItem(new ESPIDFCommand(this, CommandGroup.EspIdfFlash, SaveAllAndRunEspIdfProject));
		package.CommandManager.RegisterItem(new ESPIDFCommand(this, CommandGroup.EspIdfMonitor, CommandLambdaCache.Instance2.CloseReportControl));

		package.CommandManager.RegisterItem(new ShowCppEngineStatus(this));
		package.CommandManager.RegisterItem(new ShowDiagnosticsConsole(this));
		package.CommandManager.RegisterItem(new OpenRemoteFile(this));
		package.CommandManager.RegisterItem(new ExportProjectTemplate(this));
		package.CommandManager.RegisterItem(new OpenCSVFile(this));
		package.CommandManager.RegisterItem(new ManageQemuVMs(this));

		package.CommandManager.RegisterAction(this, CommandGroup.ShowToolWindow, CommandLambdaCache.Instance2.RunToolWindow);
		package.CommandManager.RegisterAction(this, CommandGroup.ResetAddIn, CommandLambdaCache.Instance2.ResetAddIn);
		package.CommandManager.RegisterAction(this, CommandGroup.ReloadAddIns, CommandLambdaCache.Instance2.ReloadAddInList);
		package.CommandManager.RegisterAction(this, CommandGroup.StartAddIn, CommandLambdaCache.Instance2.StartAddIn);
	}

	/// <summary>
	/// Registers the commands shown on project context menus. The debug and run context commands
	/// are built for both values of their flag only so their CreateContext results can go to
	/// UnregisterItem; those entries are removed, not added. StepOverInterruptsCommand,
	/// RestartDeviceCommand, AddLiveVariableCommand and AddVisualWatchCommand keep references to
	/// the instances they register.
	/// </summary>
	private void RegisterContextCommands(VisualGDBPackageCommon package)
	{
		package.CommandManager.RegisterProjectCommand(new GDBContextProjectProperties(this));
		package.CommandManager.RegisterProjectCommand(new OpenSerialTerminalContext(this));
		package.CommandManager.RegisterProjectCommand(new ContextSSHConsole(this, ContextCommandId.OpenDeploymentMachineConsole, ConnectionType.DeploymentHost, ProjectScopeFilter.ActiveProject));
		package.CommandManager.RegisterProjectCommand(new ContextSSHConsole(this, ContextCommandId.OpenBuildMachineConsole, ConnectionType.BuildHost, ProjectScopeFilter.ActiveProject));
		package.CommandManager.RegisterProjectCommand(new ContextSSHConsole(this, CommandGroup.SshConsole, ConnectionType.DeploymentHost, ProjectScopeFilter.SelectedProject));
		package.CommandManager.RegisterProjectCommand(new ContextSSHConsole(this, CommandGroup.SshTerminal, ConnectionType.BuildHost, ProjectScopeFilter.SelectedProject));
		package.CommandManager.RegisterProjectCommand(new GDBContextViewLog(this));
		package.CommandManager.RegisterProjectCommand(new ContextLaunchWithoutDebugging(this));
		package.CommandManager.RegisterProjectCommand(new DebugCrashDump(this));
		package.CommandManager.UnregisterItem(new ContextDebugSessionCommand(this, false).CreateContext());
		package.CommandManager.UnregisterItem(new ContextDebugSessionCommand(this, true).CreateContext());
		package.CommandManager.UnregisterItem(new ContextRunCommand(this, false).CreateContext());
		package.CommandManager.UnregisterItem(new ContextRunCommand(this, true).CreateContext());
		package.CommandManager.RegisterProjectCommand(new ImportFolderRecursively(this));
		package.CommandManager.RegisterProjectCommand(new ShowIntelliSenseErrorsCommand(this));
		package.CommandManager.RegisterProjectCommand(StepOverInterruptsCommand = new StepOverInterrupts(this));
		RestartDeviceCommand = new RestartEmbeddedDevice(this);
		package.CommandManager.RegisterProjectCommand(RestartDeviceCommand);
		package.CommandManager.RegisterProjectCommand(new ConvertProjectToMSBuild(this));
		package.CommandManager.RegisterProjectCommand(AddLiveVariableCommand = new AddLiveVariableCmd(this));
		package.CommandManager.RegisterProjectCommand(AddVisualWatchCommand = new AddVisualWatch(this));
	}

	/// <summary>
	/// Each toolbar builder creates its items, and they go straight to UnregisterItems; nothing is
	/// registered here.
	/// </summary>
	private void RegisterToolbarCommands(VisualGDBPackageCommon package)
	{
		package.CommandManager.UnregisterItems(new CustomShortcutList(this).CreateCommand());
		package.CommandManager.UnregisterItems(new BuildToolbarCommand(this).Create());
		package.CommandManager.UnregisterItems(new DeviceToolbarCommand(this).CreateCommand());
	}

	/// <summary>
	/// Runs when the startup project state changes and updates each optional tool window in turn.
	/// Every step except the coverage one sits in its own try block, so a failure there still lets
	/// the later windows update. The output-window and memory-explorer steps swallow errors
	/// silently, while the report and tracing steps log them.
	/// </summary>
	protected override void ApplyProjectState(ProjectStatus status, VisualGDBProjectSettings2 settings, string configuration)
	{
		// The initializer carries the settings and the configuration name. Its
		// InitializeCoverageReports and SetMonitoredProject methods are passed to the window
		// activations below as callbacks.
		CoverageReportsInitializer initializer = new CoverageReportsInitializer();
		initializer.coverageProject = settings;
		initializer.coverageProjectName = configuration;
		base.ApplyProjectState(status, initializer.coverageProject, initializer.coverageProjectName);

		IProjectInfo projectInfo;
		try
		{
			// Remembers which pane was active before ShowOutputPanes and re-activates it
			// afterwards, so the pane the user had in front stays in front. The GUID stays empty
			// when the output window does not implement IVsOutputWindow2, and then nothing is
			// re-activated.
			IVsOutputWindow outputWindow = Package.VSOutputWindow;
			Guid activePaneId = Guid.Empty;
			(outputWindow as IVsOutputWindow2)?.GetActivePaneGUID(out activePaneId);
			// Output panes are shown for any status other than None.
			ConsoleFocusService.ShowOutputPanes(status != ProjectStatus.None);
			IVsOutputWindowPane pane;
			if (activePaneId != Guid.Empty && ErrorHandler.Succeeded(outputWindow.GetPane(ref activePaneId, out pane)) && pane != null)
				pane.Activate();
		}
		catch
		{
		}

		// Coverage needs both debug settings whose project type supports coverage and the
		// AdvancedAnalysis edition. With no settings object, null Debug settings go to the support
		// check.
		if (StartupProjectWithCoverage.IsCoverageSupportedByProjectType(initializer.coverageProject?.Debug) && EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
		{
			Diagnostics2.Log.Info("showing coverage report viewer...");
			CodeCoverageWindow.ActivateWithReason(CodeCoverageActivationReason.ProjectLoaded, initializer.InitializeCoverageReports);
		}
		else
		{
			Diagnostics2.Log.Info("hiding coverage report viewer...");
			CodeCoverageWindow.DisableWindow();
		}

		try
		{
			// Only embedded projects keep the memory explorer; every other project type disables
			// it.
			if (ProjectKindDetector.IsEmbeddedProject(initializer.coverageProject))
				MemoryExplorerWindow.ActivateWithReason(MemoryExplorerActivationReason.ProjectLoaded, initializer.SetMonitoredProject);
			else
				MemoryExplorerWindow.DisableWindow();
		}
		catch
		{
		}

		// The Linux report step fills projectInfo when it wraps the startup project, and the
		// tracing step below reuses it instead of wrapping again.
		projectInfo = null;
		try
		{
			// Report windows apply only to Linux projects. Other project types reset the
			// reports controller before disabling the window, so no stale reports stay listed.
			if (initializer.coverageProject?.Project is LinuxProjectSubsystemSettings)
			{
				// Stays false when there is no startup project or when any locator lookup throws,
				// so the window then opens with the without-reports reason.
				bool hasReports = false;
				try
				{
					EnvDTE.Project project = StartupProject;
					if (project != null)
					{
						projectInfo = WrapProject(project, true);
						// The report locators take the project as its build target (the project file
						// and its VC project), as DebugIntegration's FindProject makes it.
						var target = new BuildTarget3(project.FullName, VcProjectFactory.WrapProject(project.DTE.Solution, project));
						// The loop stops at the first locator that has reports for the target.
						foreach (IProjectReportLocator locator in DataExtensions.EnsureNotNull<IProjectReportLocator>(AppHost.ActionRunner.SolutionManager.ActiveProjectReportLocators))
						{
							if (locator.HasReportsForProject(target))
							{
								hasReports = true;
								break;
							}
						}
					}
				}
				catch
				{
				}
				ProfilingReportsWindow.ActivateWithReason(hasReports ? ProjectReportsActivationReason.ProjectLoadedWithReports : ProjectReportsActivationReason.ProjectLoadedWithoutReports, CommandLambdaCache.Instance2.ReloadProjectList);
			}
			else
			{
				// Either the control or its controller may be absent; in that case only Disable
				// runs.
				ProfilingReportsWindow.GetControl()?.Controller?.Reset();
				ProfilingReportsWindow.Disable();
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to update project report list");
		}

		try
		{
			// Wraps with throwIfNull set to false, so with no startup project projectInfo stays
			// null and the session is detached below.
			if (projectInfo == null)
				projectInfo = WrapProject(StartupProject, false);
			// Starts from the project's own Debug settings. When both the wrapped project and the
			// settings exist, these are replaced by the settings for the active configuration name
			// and platform. A failure during that replacement keeps the unconfigured settings.
			DebugSubsystemSettingsBase debugSettings = initializer.coverageProject?.Debug;
			if (projectInfo != null && initializer.coverageProject != null)
			{
				try
				{
					ConfigurationIdentifier key = projectInfo.ActiveConfiguration;
					debugSettings = ProjectContext4.ApplyConfiguration(initializer.coverageProject, key.Name, key.Platform).Debug;
				}
				catch
				{
				}
			}
			// Tracing is attached only when a trace parameter factory is found for the debug
			// settings, its Validate returns true and the AdvancedAnalysis edition is available. A
			// missing factory counts as false. In every other case the session is detached by
			// passing nulls.
			if ((ConfigurationLocator.Locate<ITraceParameterFactory>(debugSettings, false)?.Validate(debugSettings) ?? false) && EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
				toolCommands.AttachProjectSession(initializer.coverageProject, projectInfo);
			else
				toolCommands.AttachProjectSession(null, null);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to update tracing GUI");
		}
	}

	/// <summary>
	/// Builds a PathSegments context for a DTE project from its saved launch settings. If the
	/// settings file does not exist, or loading it throws (the error is logged), it falls back to
	/// in-memory settings: a Windows project, a dummy build and local debugging.
	/// </summary>
	internal PathSegments CreateBuildContext(EnvDTE.Project project)
	{
		try
		{
			ProjectSettingsFileInfo settingsFile = LaunchSettings.ToSettingsFileInfo(ProjectLocator.GetLaunchSettings(project, true, null));
			if (settingsFile.SettingsFileExists)
				return new PathSegments(ProjectFileHelper.LoadSettings(settingsFile), null, null, PathSegments.ContextKind.Default, default(ContextFlags), LaunchSettingsFactory.CreateProjectInfo(WrapProject(project, true), false), null);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to load settings for " + project.FullName);
		}

		// The fallback settings path sits in the project's directory; a project at
		// C:\src\app.vcxproj gives C:\src\tmp.vgdbsettings.
		VisualGDBProjectSettings2 fallbackSettings = new VisualGDBProjectSettings2(Path.Combine(Path.GetDirectoryName(project.FullName), "tmp.vgdbsettings"))
		{
			Project = new WindowsProjectSubsystemSettings(),
			Build = new DummyBuildSubsystemSettings(),
			Debug = new LocalDebugSubsystemSettings()
		};
		return new PathSegments(fallbackSettings, null, null, PathSegments.ContextKind.Default, default(ContextFlags), LaunchSettingsFactory.CreateProjectInfo(WrapProject(project, true), false), null);
	}

	/// <summary>
	/// Runs the load-time validators for either a DTE project or a CMake project model and adds
	/// their results to checkContext. Nothing runs while LoadSuppressionCount or
	/// ProjectWizardBase.BuildFlags is non-zero, or when both arguments are null. When both are
	/// given, the DTE project is checked.
	/// </summary>
	private void RunLoadTimeChecks(EnvDTE.Project project, CMakeProjectModel presets, ValidationBatch checkContext)
	{
		if (LoadSuppressionCount != 0 || ProjectWizardBase.BuildFlags != 0)
			return;

		ProjectLoadedValidator checks;
		if (project != null)
			checks = new ProjectLoadedValidator.DteProjectValidator(WrapProject(project, true), checkContext);
		else if (presets != null)
			checks = new ProjectLoadedValidator.ProjectModelValidator(presets, checkContext);
		else
			return;

		// The check object is disposed even when Run() throws. The exception is only logged, so a
		// failing check never breaks project loading.
		using (checks)
		{
			try
			{
				checks.Run();
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "load-time project checks failed");
			}
		}
	}

	/// <summary>
	/// Turns a Yes/No/Ask setting into a decision. Yes and No return at once with no prompt. Any
	/// other value shows a Yes/No box with a "Do not show this message again" check box. Only when
	/// that box is ticked does the answer go to saveChoice as Yes or No; for example, answering No
	/// with the box ticked stores No, so later calls return false silently.
	/// </summary>
	public static bool ResolveYesNoAsk(YesNoAsk setting, string question, Action<YesNoAsk> saveChoice)
	{
		switch (setting)
		{
			case YesNoAsk.Yes:
				return true;
			case YesNoAsk.No:
				return false;
			default:
				bool dontAskAgain = false;
				bool answer = AdvancedMessageBox.Show(AppHost.GUIService, question, "VisualGDB", CommonMessageBoxImageType.Question, "Do not show this message again", ref dontAskAgain, new CommonDialogResult[] { CommonDialogResult.Yes, CommonDialogResult.No }) == CommonDialogResult.Yes;
				if (dontAskAgain)
				{
					saveChoice?.Invoke(answer ? YesNoAsk.Yes : YesNoAsk.No);
					// Settings are saved even when saveChoice is null.
					AppHost.ActionRunner.Settings.Save();
				}
				return answer;
		}
	}

	/// <summary>
	/// Prefers the project's own model: if project.Object is a ProjectNode whose business object
	/// yields a core project, an adapter over that core project is returned. Otherwise, including a
	/// ProjectNode with no model or no core project, the DTE project is wrapped in
	/// EnvProjectWrapper. A null project returns null only when throwIfNull is false and throws
	/// otherwise.
	/// </summary>
	internal IProjectInfo WrapProject(EnvDTE.Project project, bool throwIfNull = true)
	{
		if (project == null)
		{
			if (!throwIfNull)
				return null;
			throw new ArgumentNullException("Cannot wrap null project");
		}

		ProjectNode node = project.Object as ProjectNode;
		if (node != null)
		{
			CMakeProjectModel loadedProject = node.BusinessObject;
			var coreProject = loadedProject?.GetCoreProject();
			IProjectInfo wrapped = coreProject == null ? null : ProjectInfoAdapter.Create(coreProject);
			if (wrapped != null)
				return wrapped;
		}
		return new EnvProjectWrapper(this, project);
	}

	/// <summary>
	/// Finds a project by its full path in the active package's DTE and serializes its resolved
	/// launch options to an XML string. The two GUIDs are returned through out parameters as fixed
	/// values, whatever the project. An unknown path throws.
	/// </summary>
	public static string GetLaunchOptionsXml(string projectPath, string options, out Guid engineId, out Guid portSupplierId)
	{
		engineId = new Guid("36C2842E-BEE8-400b-89B6-1C881FDB778D");
		portSupplierId = new Guid("E50058A8-F1CD-4d42-8AC5-C4A605D0DB1E");
		EnvDTE.Project project = ProjectLocator.FindProjectByFullPath(VisualGDBPackageCommon.ProvideActiveInstance(false, null).DTE, projectPath);
		if (project == null)
			throw new Exception("Project not found: " + projectPath);
		return XmlTools.SaveObjectToString(LaunchOptionsResolver.GetLaunchOptions(VisualGDBPackageCommon.ProvideActiveInstance(false, null).EnsureAddInIsInitialized(false), project, null));
	}

	/// <summary>
	/// Saves every open document first, so unsaved editor changes are on disk before
	/// ProgramWithPrompt runs with its flag set.
	/// </summary>
	private void SaveAllAndRunArduinoProject(ArduinoProject project)
	{
		Dte.Documents.SaveAll();
		project.ProgramWithPrompt(true);
	}

	/// <summary>
	/// Follows the same order as the Arduino action: documents are saved before the ESP-IDF project
	/// receives its request.
	/// </summary>
	private void SaveAllAndRunEspIdfProject(EspIdfProject project)
	{
		Dte.Documents.SaveAll();
		// Programs the FLASH memory, building the project first when it changed since its last build.
		project.OnValue(true);
	}

	/// <summary>
	/// Controls one console tool window for one console type. On each query of the debug session it
	/// finds the console of that type. It either shows that console in its own window or, in
	/// combined-console mode, disables the window and keeps the console in pendingState for
	/// ActivateConsole. HandleStateChanged runs only after Initialize2 hooks it to QueryRequested.
	/// </summary>
	internal class ConsoleWindowHost<WindowType> : ToolWindowController<ControlHost<ProgramConsoleControl>, WindowType, ConsoleActivationReason> where WindowType : ControlToolWindowBase<ControlHost<ProgramConsoleControl>>
	{
		/// <summary>
		/// Set by Initialize2; console change notifications for any other type are ignored.
		/// </summary>
		private ConsoleManager.ConsoleType consoleKind;
		private readonly AddIn owner;
		/// <summary>
		/// Holds the latest console state only in combined-console mode, and is cleared at the
		/// start of every query.
		/// </summary>
		private ConsoleHandle pendingState;

		public ConsoleWindowHost(ActivationService activation, AddIn owner, CommandGroup command, bool deferred = false)
			: base(activation, owner.Package, command, deferred)
		{
			this.owner = owner;
		}

		internal void Initialize2(ConsoleManager.ConsoleType kind)
		{
			consoleKind = kind;
			QueryRequested += HandleStateChanged;
		}

		/// <summary>
		/// For the program console, the build pane is cleared and shown first. Returns false when
		/// the session result carries no console manager. Otherwise it subscribes to best-console
		/// changes and applies the current state for this type straight away.
		/// </summary>
		private bool HandleStateChanged(SessionContext context, DebugLaunchContext args, GdbCompletionHost result)
		{
			if (consoleKind == ConsoleManager.ConsoleType.Program)
				owner.ConsoleFocusService.ClearAndShowBuildPane();

			pendingState = null;
			ConsoleManager consoles = result?.Consoles;
			if (consoles == null)
				return false;

			consoles.BestConsoleChanged += ApplyPendingState;
			ConsoleHandle state = consoles.All.FirstOrDefault(c => c.Type == consoleKind).State;
			ApplyPendingState(consoleKind, state);
			return true;
		}

		/// <summary>
		/// Called both by the first query and by BestConsoleChanged. In separate mode the window is
		/// activated and bound to the console's buffer, taking the timestamp setting from the
		/// state.
		/// </summary>
		private void ApplyPendingState(ConsoleManager.ConsoleType kind, ConsoleHandle state)
		{
			if (kind == consoleKind)
			{
				if (!ConsoleWindowSet.UseSeparateConsoles)
					pendingState = state;

				// No console output or combined mode disables the separate window.
				if (state?.Console == null || !ConsoleWindowSet.UseSeparateConsoles)
				{
					DisableWindow();
					return;
				}

				ActivateWithReason(ConsoleActivationReason.ConsoleChanged, console => console.HostedControl.SetBufferredConsole(state.Console, false, state.AccumulateWithTimestamps));
			}
		}

		/// <summary>
		/// Activates the window implicitly, and only when a console was stored in pendingState.
		/// </summary>
		public void ActivateConsole(ConsoleActivationReason reason)
		{
			if (pendingState?.Console != null)
				ActivateWindow(WritePendingOutput, ToolWindowActivationMode.Implicit);
		}

		/// <summary>
		/// Binds the stored console buffer; it is reached only through ActivateConsole, after that
		/// method's null check.
		/// </summary>
		private void WritePendingOutput(ControlHost<ProgramConsoleControl> console)
		{
			console.HostedControl.SetBufferredConsole(pendingState.Console, false, pendingState.AccumulateWithTimestamps);
		}
	}

	/// <summary>
	/// Groups the three console hosts. The fields are class references, so copies of this struct
	/// share the same host objects.
	/// </summary>
	private struct ConsoleWindowSet
	{
		public ConsoleWindowHost<ProgramConsoleToolWindow> ProgramConsole;
		public ConsoleWindowHost<GDBServerConsoleToolWindow> GdbServerConsole;
		public ConsoleWindowHost<VirtualGDBOutputToolWindow> VirtualGdbConsole;

		/// <summary>
		/// True unless the combined-console GUI setting is on. It is read from settings on every
		/// access, so a change takes effect at the next console update.
		/// </summary>
		public static bool UseSeparateConsoles
		{
			get { return !AppHost.ActionRunner.Settings.Common.GUI.UseCombinedConsoleWindow; }
		}

		/// <summary>
		/// Sets each host's console type and hooks its query handler before adding it to the
		/// controller list.
		/// </summary>
		public void RegisterConsoles(List<ControllerBase> controllers)
		{
			ProgramConsole.Initialize2(ConsoleManager.ConsoleType.Program);
			GdbServerConsole.Initialize2(ConsoleManager.ConsoleType.GdbServer);
			VirtualGdbConsole.Initialize2(ConsoleManager.ConsoleType.VirtualGdb);
			controllers.Add(ProgramConsole);
			controllers.Add(GdbServerConsole);
			controllers.Add(VirtualGdbConsole);
		}

		public void ActivateAll(ConsoleActivationReason reason)
		{
			ProgramConsole.ActivateConsole(reason);
			GdbServerConsole.ActivateConsole(reason);
			VirtualGdbConsole.ActivateConsole(reason);
		}
	}

	/// <summary>
	/// Listens to the package's project load monitor and runs load-time checks for every opened
	/// project, gathering the results in one ValidationBatch. The constructor subscribes four
	/// handlers and Dispose removes the same four.
	/// </summary>
	private class CommandHandlers : IDisposable
	{
		private readonly AddIn owner;
		/// <summary>
		/// Created on the first project of a load. It is completed or dropped when the monitor
		/// reports that a build started or finished.
		/// </summary>
		private ValidationBatch pendingChecks;

		public CommandHandlers(AddIn owner)
		{
			this.owner = owner;
			this.owner.Package.ProjectLoadMonitor.BuildFinished += ResetLoadState;
			this.owner.Package.ProjectLoadMonitor.BuildStarted += OnLoadCompleted;
			this.owner.Package.ProjectLoadMonitor.ProjectReady += OnProjectLoading;
			this.owner.Package.ProjectLoadMonitor.HierarchyProjectOpened += OnLoadedProjectHierarchy;
		}

		private void OnLoadedProjectHierarchy(CMakeProjectModel project)
		{
			CMakeProjectModel presets = project;
			if (presets != null)
			{
				// One ValidationBatch collects results across every project loaded in one batch. It is created
				// lazily on the first project and flushed in OnLoadCompleted.
				if (pendingChecks == null)
					pendingChecks = new ValidationBatch();
				owner.RunLoadTimeChecks(null, presets, pendingChecks);
			}
		}

		/// <summary>
		/// A DTE project joins the same batch as any CMake models loaded with it.
		/// </summary>
		private void OnProjectLoading(EnvDTE.Project project)
		{
			if (pendingChecks == null)
				pendingChecks = new ValidationBatch();
			owner.RunLoadTimeChecks(project, null, pendingChecks);
		}

		/// <summary>
		/// Runs on BuildStarted. The batch is completed only when the owner's pendingBuilds count
		/// is zero; otherwise it is kept and later projects add to it.
		/// </summary>
		private void OnLoadCompleted()
		{
			owner.LoadNestingDepth++;
			if (owner.pendingBuilds == 0)
			{
				pendingChecks?.Complete();
				pendingChecks = null;
			}
		}

		/// <summary>
		/// Runs on BuildFinished and drops the batch without calling Complete.
		/// </summary>
		private void ResetLoadState()
		{
			pendingChecks = null;
		}

		public void Dispose()
		{
			owner.Package.ProjectLoadMonitor.BuildFinished -= ResetLoadState;
			owner.Package.ProjectLoadMonitor.BuildStarted -= OnLoadCompleted;
			owner.Package.ProjectLoadMonitor.ProjectReady -= OnProjectLoading;
			owner.Package.ProjectLoadMonitor.HierarchyProjectOpened -= OnLoadedProjectHierarchy;
		}
	}

	/// <summary>
	/// Subscribes to solution build events and forwards them to the owner's projectLoadHandler: a
	/// session reset at the start, a begin and an end for each project configuration, and an
	/// outcome with the Error List items at the end. Dispose needs the advise cookie from the
	/// constructor to unsubscribe.
	/// </summary>
	private class BuildManagerHook : IVsUpdateSolutionEvents2, IVsUpdateSolutionEvents, IDisposable
	{
		private AddIn owner;
		private IVsSolutionBuildManager buildManager;
		private uint cookie;

		public BuildManagerHook(IVsSolutionBuildManager buildManager, AddIn owner)
		{
			this.owner = owner;
			this.buildManager = buildManager;
			this.buildManager.AdviseUpdateSolutionEvents(this, out cookie);
		}

		/// <summary>
		/// Passes active configuration changes to the owner with the hierarchy unchanged.
		/// </summary>
		public int OnActiveProjectCfgChange(IVsHierarchy hierarchy)
		{
			owner.HandleSolutionConfigChanged(hierarchy);
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Begin(ref int cancelUpdate)
		{
			owner.projectLoadHandler.ResetSession();
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Cancel()
		{
			return VSConstants.S_OK;
		}

		public int UpdateSolution_Done(int succeeded, int modified, int cancelCommand)
		{
			// For example, succeeded 0, modified 1 and cancel 0 gives Failed, while succeeded 1
			// with cancel 1 gives Canceled.
			BuildLogManager.BuildOutcome outcome;
			// Cancellation takes precedence over success. A failed update with nothing modified
			// counts as Skipped, not Failed.
			if (cancelCommand != 0)
				outcome = BuildLogManager.BuildOutcome.Canceled;
			else if (succeeded != 0)
				outcome = BuildLogManager.BuildOutcome.Succeeded;
			else if (modified != 0)
				outcome = BuildLogManager.BuildOutcome.Failed;
			else
				outcome = BuildLogManager.BuildOutcome.Skipped;

			// The task source reads the Error List only when its TaskItems is read, not here.
			owner.projectLoadHandler.FinishSession(outcome, new ErrorListTaskSource(owner.Package));
			return VSConstants.S_OK;
		}

		public int UpdateSolution_StartUpdate(ref int cancelUpdate)
		{
			return VSConstants.S_OK;
		}

		public void Dispose()
		{
			buildManager.UnadviseUpdateSolutionEvents(cookie);
		}

		/// <summary>
		/// Takes the project's canonical name from the root item. The 0x100000 bit is tested before
		/// the 0x400000 bit, so an action with both bits becomes Clean, and one with neither
		/// becomes Build. Projects with no name are not reported.
		/// </summary>
		public int UpdateProjectCfg_Begin(IVsHierarchy hierarchy, IVsCfg projectConfig, IVsCfg solutionConfig, uint action, ref int cancel)
		{
			string projectName = null;
			if (hierarchy != null)
				hierarchy.GetCanonicalName(VSConstants.VSITEMID_ROOT, out projectName);

			SimpleBuildOperationType operation;
			if ((action & 0x100000u) != 0u)
				operation = SimpleBuildOperationType.Clean;
			else if ((action & 0x400000u) != 0u)
				operation = SimpleBuildOperationType.Rebuild;
			else
				operation = SimpleBuildOperationType.Build;

			if (projectName != null)
				owner.projectLoadHandler.BeginProjectBuild(projectName, operation);
			return VSConstants.S_OK;
		}

		/// <summary>
		/// Any non-zero success value counts as a successful build.
		/// </summary>
		public int UpdateProjectCfg_Done(IVsHierarchy hierarchy, IVsCfg projectConfig, IVsCfg solutionConfig, uint action, int success, int cancel)
		{
			string projectName = null;
			if (hierarchy != null)
				hierarchy.GetCanonicalName(VSConstants.VSITEMID_ROOT, out projectName);

			if (projectName != null)
				owner.projectLoadHandler.EndProjectBuild(projectName, success != 0);
			return VSConstants.S_OK;
		}

		private class ErrorListTaskSource : IBuildCompletionDetails
		{
			private VisualGDBPackageCommon package;

			public ErrorListTaskSource(VisualGDBPackageCommon package)
			{
				this.package = package;
			}

			/// <summary>
			/// Builds a new list from the Error List on every read and throws if the Error List
			/// service cannot be obtained. Items are fetched one at a time until Next fails or
			/// returns nothing. Null items and items in the CODESENSE category are skipped.
			/// </summary>
			public IEnumerable<BuildMessage> TaskItems
			{
				get
				{
					IVsErrorList errorList = package.GetService<SVsErrorList, IVsErrorList>() ?? throw new Exception("Could not get VS task list");
					IVsEnumTaskItems taskItems;
					ErrorHandler.ThrowOnFailure((errorList as IVsTaskList).EnumTaskItems(out taskItems));

					IVsTaskItem[] item = new IVsTaskItem[1];
					uint[] fetched = new uint[1];
					VSTASKCATEGORY[] category = new VSTASKCATEGORY[1];
					VSTASKPRIORITY[] priority = new VSTASKPRIORITY[1];
					List<BuildMessage> messages = new List<BuildMessage>();

					while (ErrorHandler.Succeeded(taskItems.Next(1u, item, fetched)) && fetched[0] == 1u)
					{
						if (item[0] == null)
							continue;
						if (ErrorHandler.Succeeded(item[0].Category(category)) && category[0] == VSTASKCATEGORY.CAT_CODESENSE)
							continue;

						BuildMessage message = default(BuildMessage);
						item[0].get_Text(out message.Message);
						string document;
						item[0].Document(out document);
						int line;
						item[0].Line(out line);
						int column;
						item[0].Column(out column);
						// The document path serves both as the DocumentPath and as the location's
						// file text, with the line and column as the Error List gives them.
						message.Location = new LogSource(new DocumentPath(document, null, null), document, line, column);

						item[0].get_Priority(priority);
						// Priority decides the message type. Any other priority leaves Type at its
						// default value.
						switch (priority[0])
						{
							case VSTASKPRIORITY.TP_HIGH:
								message.Type = ParsedBuildMessageType.Error;
								break;
							case VSTASKPRIORITY.TP_NORMAL:
								message.Type = ParsedBuildMessageType.Warning;
								break;
							case VSTASKPRIORITY.TP_LOW:
								message.Type = ParsedBuildMessageType.Note;
								break;
						}
						messages.Add(message);
					}
					return messages;
				}
			}
		}
	}

	/// <summary>
	/// Exposes Visual Studio services to the portable GUI code. Several members forward to AppHost
	/// rather than to the DTE or package passed in.
	/// </summary>
	public class GuiHostImpl : IGenericIDEWithGUI
	{
		private EnvDTE.DTE dte;
		private VisualGDBPackageCommon package;
		private readonly IProjectServiceHostFeatures ide;
		private readonly WebClientWrapper webClient = new WebClientWrapper();
		/// <summary>
		/// Status text is thrown away by NullStatusBar.
		/// </summary>
		private readonly IStatusBarControl statusBar = new NullStatusBar();

		public GuiHostImpl(EnvDTE.DTE dte, VisualGDBPackageCommon package, VisualGDBServices services)
		{
			this.dte = dte;
			this.package = package;
			ide = services;
			// The proxy is read from AppHost.SystemProxy on each request, so a change applies to
			// later requests. A null proxy leaves the request's own proxy setting in place.
			WebClient.AddRequestHandler((HttpWebRequest request) =>
			{
				IWebProxy proxy = AppHost.SystemProxy;
				if (proxy != null)
					request.Proxy = proxy;
			});
		}

		public PortableGUIService GUIService
		{
			get { return AppHost.GUIService; }
		}

		public WebClientWrapper WebClient
		{
			get { return webClient; }
		}

		public IProjectServiceHostFeatures IDE
		{
			get { return ide; }
		}

		public IStatusBarControl StatusBar
		{
			get { return statusBar; }
		}

		public IEnumColorManager TokenColors
		{
			get { return AppHost.GUIService.ThemingEngine.CommonColors; }
		}

		/// <summary>
		/// The IDE's trace views, once they hand themselves in; until then clicks on the references
		/// of saved trace comments are ignored.
		/// </summary>
		public GardaTec.Debugging.Tracing.ITracingGUI TracingGUI { get; set; }

		public void FocusOnActiveDocument()
		{
			dte.ActiveDocument?.Activate();
		}

		/// <summary>
		/// line and column are passed on unchanged, with -1 meaning no position; every file opens
		/// the same way, whatever options say.
		/// </summary>
		public void OpenFile(DocumentPath path, int line = -1, int column = -1, object options = null, bool activate = true)
		{
			((ServiceHost)AppHost.ActionRunner).GetBackend().OpenDocument(DocumentPathHelper.GetFullPath(path), line, column, activate ? OpenDocumentFlags.None : OpenDocumentFlags.NoActivate);
		}

		private Ty ShowToolWindow<Ty>(ToolWindowActivationFlags flags) where Ty : ToolWindowPane
		{
			return package.ShowToolWindow<Ty>();
		}

		public IVirtualDocumentContext OpenVirtualDocument(VirtualDocumentFactory factory)
		{
			throw new NotSupportedException();
		}

		private class NullStatusBar : IStatusBarControl
		{
			public void SetStatusText(string text, StatusBarIcon icon = null)
			{
			}
		}
	}

	internal partial class ToolCommandSet : ITracingGUIHost, IDisposable
	{
		private AddIn Owner;
		private ReplaySessionHandle replaySession;
		private VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceSessionBase activeView;
		public readonly TraceDocumentManager Context;
		private VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceSessionBase[] viewSlots = new VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceSessionBase[3];

		/// <summary>
		/// The trace document manager is created with this set as its host.
		/// </summary>
		public ToolCommandSet(AddIn owner)
		{
			Owner = owner;
			Context = new TraceDocumentManager(this);
		}

		public void DisplayView(ToolWindowRequest view)
		{
			// The request carries its activation mode. Only trace points and trace data views
			// have a window; any other view kind is ignored.
			if (view.Kind == ToolWindowKind.Tracepoints)
				Owner.tracepointListWindow.ActivateWindow(control => control.ShowView((VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.ShowTracepointsWindowEventArgs)view), view.ActivationMode);
			else if (view.Kind == ToolWindowKind.TraceData)
				Owner.traceDataWindow.ActivateWindow(control => control.ShowView((VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls.ShowTraceDataWindowEventArgs)view), view.ActivationMode);
		}

		/// <summary>
		/// The column is always passed as -1, and nothing happens when the backend is unavailable.
		/// </summary>
		public void GoToLocation(VisualGDBExtensibility.FileAndLine location, VisualGDB.Backend.Subsystems.GoToLocationMode navigation)
		{
			// Invalid locations are ignored. A preview navigation opens the document without
			// activating it.
			if (!location.IsValid)
				return;
			((ServiceHost)AppHost.ActionRunner).GetBackend()?.OpenDocument(location.File, location.Line, -1, navigation == default(VisualGDB.Backend.Subsystems.GoToLocationMode) ? OpenDocumentFlags.None : OpenDocumentFlags.NoActivate);
		}
	}
}
