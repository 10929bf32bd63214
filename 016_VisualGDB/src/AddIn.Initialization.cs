/*
 * Sets up the add-in's tool windows and commands at startup, checks the process environment, fills
 * in empty Android tool paths from the registry, and links Visual Studio launches to the GDB debug
 * engine. InitializeToolWindows builds one controller per tool window and stores it in a field. It
 * then attaches some of them to ToolWindowActivators handlers and adds them to toolItems, and
 * registers commands last. Debug-engine registration passes two callbacks to the watcher:
 * shouldRedirectToVisualGDB decides whether a launch is taken over, and queryProjectInformation
 * writes project data to a temp file. launchGDBPlatformsDebuggerHost starts a session directly
 * through IVsDebugger, and Dispose tears down the hooks and the window host.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using EnvDTE;
using BSPEngine;
using MeldeTia.Tools;
using GardaTec.Search;
using GardaTec.Terminal;
using GardaTec.Terminal.LowLevel;
using ObroVex.GUI.ToolWindows;
using CppProjectEngine.GUI.Legacy;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.Portable.Analysis;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.VSPackage;
using VisualGDB.WPF.IntegrationTests;

internal partial class AddIn : StartupProjectController, IDisposable
{
	/// <summary>
	/// Window fields are all assigned before any QueryRequested subscription or toolItems entry.
	/// Command registration runs only after every field and handler is in place.
	/// </summary>
	private void InitializeToolWindows(VisualGDBPackageCommon common)
	{
		// The activators object keeps a reference back to this add-in, and its methods are the
		// targets of the QueryRequested events wired below.
		var activators = new ToolWindowActivators();
		activators.addIn = this;
		// The three console hosts live on launchState rather than on AddIn fields. They join
		// toolItems only later, through launchState.RegisterConsoles.
		launchState.ProgramConsole = new ConsoleWindowHost<ProgramConsoleToolWindow>(guiDispatcher, this, CommandGroup.ProgramConsoleWindow, true);
		launchState.GdbServerConsole = new ConsoleWindowHost<GDBServerConsoleToolWindow>(guiDispatcher, this, CommandGroup.GDBServerConsoleWindow, true);
		launchState.VirtualGdbConsole = new ConsoleWindowHost<VirtualGDBOutputToolWindow>(guiDispatcher, this, CommandGroup.VirtualGDBConsoleWindow, true);
		// ToolWindowPane2 takes a CommandGroup plus ToolWindowFlags. ToolWindowController takes
		// either a CommandGroup with a bool, or only the dispatcher and package.
		combinedConsoleWindow = new ToolWindowPane2<CombinedOutputToolControl.ControllerImpl, CombinedConsoleToolWindow, ConsoleActivationReason>(
			guiDispatcher, common, CommandGroup.CombinedOutputWindow, ToolWindowFlags.DefaultFlags);

		gdbSessionWindow = new ToolWindowPane2<GDBSessionToolControl.ModelImpl, GDBSessionToolWindow, GDBSessionActivationReason>(
			guiDispatcher, common, CommandGroup.GDBSessionWindow, ToolWindowFlags.DefaultFlags);

		diagnosticsWindow = new ToolWindowController<DiagnosticsToolControl, DiagnosticsToolWindow, NoActivationReason>(guiDispatcher, common);
		embeddedRegistersWindow = new ToolWindowPane2<HardwareRegistersToolControl.ControllerImpl, EmbeddedRegistersToolWindow, HardwareRegistersActivationReason>(
			guiDispatcher, common, CommandGroup.HardwareRegistersWindow, ToolWindowFlags.DefaultFlags);

		logCatWindow = new ToolWindowController<LogcatControl, LogCatToolWindow, NoActivationReason>(guiDispatcher, common);
		AndroidFileManagerWindow = new ToolWindowController<FileManagerModel, AndroidFileManagerToolWindow, NoActivationReason>(guiDispatcher, common);
		RawTerminalWindow = new ToolWindowPane2<LowLevelTerminalToolControl.ModelImpl, RawTerminalToolWindow, RawTerminalActivationReason>(guiDispatcher, common, CommandGroup.RawTerminalWindow, ToolWindowFlags.EnableProjectFilterByDefault);
		MemoryExplorerWindow = new ToolWindowController<MemoryExplorerToolControl, MemoryExplorerToolWindow, MemoryExplorerActivationReason>(
			guiDispatcher, common, CommandGroup.MemoryExplorerWindow, true);

		profilerWindow = new ToolWindowController<ProfilerModel, ProfilerToolWindow, ProfilerActivationReason>(guiDispatcher, common, CommandGroup.ProfilerWindow, false);
		RealTimeWatchWindow = new ToolWindowController<RealTimeWatchToolControl, RealTimeWatchToolWindow, RealTimeWatchActivationReason>(
			guiDispatcher, common, CommandGroup.RealTimeWatchWindow, false);
		integrationTestWindow = new ToolWindowController<IntegrationTestStatusToolControl, EmbeddedIntegrationTestToolWindow, IntegrationTestActivationReason>(guiDispatcher, common, CommandGroup.IntegrationTestWindow, false);
		chronometerWindow = new ToolWindowController<ChronometerToolControl, ChronometerToolWindow, ChronometerActivationReason>(guiDispatcher, common, CommandGroup.ChronometerWindow, false);
		CodeCoverageWindow = new ToolWindowController<CoverageReportsToolControl, CodeCoverageToolWindow, CodeCoverageActivationReason>(guiDispatcher, common, CommandGroup.CodeCoverageWindow, true);
		liveTracingWindow = new ToolWindowController<LiveTracingToolControl, LiveTracingToolWindow, HardwareTracingActivationReason>(guiDispatcher, common, CommandGroup.LiveTracingWindow, false);
		cmakeDebuggerWindow = new ToolWindowController<CMakeDebugToolControl, CMakeDebuggerToolWindow, CMakeDebuggerActivationReason>(guiDispatcher, common, CommandGroup.CMakeDebuggerWindow, false);
		xsctSessionWindow = new ToolWindowPane2<XSCTSessionToolControl.ControllerImpl, XSCTSessionToolWindow, NoActivationReason>(guiDispatcher, common, CommandGroup.XSCTSessionWindow, ToolWindowFlags.EnableProjectFilterByDefault);
		pioDebuggerWindow = new ToolWindowController<PIODebuggerToolControl, PIODebuggerToolWindow, PIODebuggerActivationReason>(guiDispatcher, common, CommandGroup.PIODebuggerWindow, false);
		ProfilingReportsWindow = new ToolWindowController<ProjectReportsToolControl, ProfilingReportsToolWindow, ProjectReportsActivationReason>(
			guiDispatcher, common, CommandGroup.ProjectReportsWindow, true);
		liveWatchWindow = new ToolWindowController<LiveWatchToolControl, LiveWatchToolWindow, LiveWatchActivationReason>(
			guiDispatcher, common, CommandGroup.LiveWatchWindow, true);
		visualWatchWindow = new ToolWindowController<VisualWatchToolControl, VisualWatchToolWindow, VisualWatchActivationReason>(
			guiDispatcher, common, CommandGroup.VisualWatchWindow, true);
		advancedBuildLogWindow = new ToolWindowController<AdvancedBuildLogToolControl, AdvancedBuildLogToolWindow, NoActivationReason>(
			guiDispatcher, common, CommandGroup.AdvancedBuildLogWindow, true);
		codeExplorerWindow = new ToolWindowController<CodeExplorerToolControl, CodeExplorerToolWindow, CodeExplorerActivationReason>(
			guiDispatcher, common, CommandGroup.CodeExplorerWindow, true);
		codeExplorerDetailsWindow = new ToolWindowController<CodeExplorerDetailsToolControl, CodeExplorerDetailsToolWindow, NoActivationReason>(guiDispatcher, common);
		sshChannelWindow = new ToolWindowController<SshChannelToolControl, SSHChannelToolWindow, SSHConsoleActivationReason>(
			guiDispatcher, common, CommandGroup.SSHChannelWindow, false);
		cppEngineStatusWindow = new ToolWindowController<ClangIntellISenseDiagnosticsToolControl, CppEngineStatusToolWindow, NoActivationReason>(guiDispatcher, common);
		// This pane gets a null CommandGroup, so it is the one ToolWindowPane2 here that is bound
		// to no command group.
		findSymbolResultsWindow = new ToolWindowPane2<SymbolResultsToolWindow.ModelImpl, FindSymbolResultsToolWindow, ReferenceSearchWindow.ActivationReason>(
			guiDispatcher, common, default(CommandGroup?), ToolWindowFlags.DefaultFlags);
		PreprocessorLensWindow = new ToolWindowController<PreprocessorLensHost, PreprocessorLensToolWindow, NoActivationReason>(guiDispatcher, common);
		tracepointListWindow = new ToolWindowController<TracePointsToolControl, TracepointListWindow, SoftwareTracingActivationReason>(
			guiDispatcher, common, CommandGroup.TracePointsWindow, true);

		traceDataWindow = new ToolWindowController<TraceDataToolControl, TraceDataWindow, SoftwareTracingActivationReason>(
			guiDispatcher, common);

		// The smart terminal and the AI panes combine both filter flags, while the raw terminal
		// and XSCT panes enable only the project filter.
		smartTerminalWindow = new ToolWindowPane2<SmartTerminalToolWindow.ModelImpl, SmartTerminalToolWindowObject, NoActivationReason>(
			guiDispatcher, common, CommandGroup.SmartTerminalWindow, ToolWindowFlags.EnableProjectFilterByDefault | ToolWindowFlags.EnableCallStackFilterByDefault);

		aiSessionWindow = new ToolWindowPane2<AdvancedLinearSessionWindow.ModelImpl, AISessionToolWindowObject, NoActivationReason>(
			guiDispatcher, common, CommandGroup.AISessionWindow, ToolWindowFlags.EnableProjectFilterByDefault | ToolWindowFlags.EnableCallStackFilterByDefault);
		aiContextWindow = new ToolWindowPane2<ContextFineTuningWindow.ModelImpl, AIContextToolWindowObject, NoActivationReason>(
			guiDispatcher, common, CommandGroup.AIContextWindow, ToolWindowFlags.EnableProjectFilterByDefault | ToolWindowFlags.EnableCallStackFilterByDefault);
		aiDiagnosticsWindow = new ToolWindowPane2<AIDiagnosticsToolWindow.ViewModel, AIDiagnosticsToolWindowObject, NoActivationReason>(
			guiDispatcher, common, CommandGroup.AIDiagnosticsWindow, ToolWindowFlags.EnableProjectFilterByDefault | ToolWindowFlags.EnableCallStackFilterByDefault);

		// The language service may be null. In that case code-jump popups and code explorer
		// requests stay unhooked, and the rest of the setup still runs.
		activators.settings3 = Package.GetCppLanguageServiceInstance();
		if (activators.settings3 != null)
		{
			activators.settings3.InnerService.CodeJumps.PopupFactory = activators.GetCodeJumpPopup;
			activators.settings3.InnerService.SubscribeCodeExplorerRequests(activators.ActivateCodeExplorer);
		}

		// This assigns a static delegate on PreprocessorLensControl, so it replaces whatever
		// handler was set before instead of adding to it.
		PreprocessorLensControl.ActivateControl = activators.ActivatePreprocessorLens;
		gdbSessionWindow.QueryRequested += activators.ActivateGdbSession;

		// Only the windows passed to toolItems.Add here and the consoles added by RegisterConsoles
		// end up in toolItems. Other controllers created above are kept in their fields only.
		toolItems.Add(gdbSessionWindow);
		logCatWindow.QueryRequested += activators.ActivateLiveTracing;
		toolItems.Add(logCatWindow);

		embeddedRegistersWindow.QueryRequested += activators.ActivateHardwareRegisters;
		toolItems.Add(embeddedRegistersWindow);

		RealTimeWatchWindow.QueryRequested += activators.ActivateRealTimeWatch;
		toolItems.Add(RealTimeWatchWindow);

		integrationTestWindow.QueryRequested += activators.ActivateIntegrationTests;
		toolItems.Add(integrationTestWindow);

		chronometerWindow.QueryRequested += activators.ActivateChronometer;
		toolItems.Add(chronometerWindow);

		liveTracingWindow.QueryRequested += activators.ActivateHardwareTracing;
		toolItems.Add(liveTracingWindow);

		RawTerminalWindow.QueryRequested += activators.ActivateRawTerminal;
		toolItems.Add(RawTerminalWindow);

		profilerWindow.QueryRequested += activators.ActivateProfiler;
		toolItems.Add(profilerWindow);

		// The live watch window shares one handler that serves both the code explorer details and
		// live watch activation.
		liveWatchWindow.QueryRequested += activators.ActivateCodeExplorerDetailsOrLiveWatch;
		toolItems.Add(liveWatchWindow);

		visualWatchWindow.QueryRequested += activators.ActivateVisualWatch;
		toolItems.Add(visualWatchWindow);

		sshChannelWindow.QueryRequested += activators.ActivateSshConsole;
		toolItems.Add(sshChannelWindow);

		// The build log window is not driven by QueryRequested. It is shown from the project load
		// handler's SummaryChanged event.
		projectLoadHandler.SummaryChanged += activators.ShowBuildLog;
		// The console hosts are added between the SSH channel window and the combined console, so
		// they keep that position in toolItems.
		launchState.RegisterConsoles(toolItems);

		combinedConsoleWindow.QueryRequested += activators.ActivateCombinedConsole;
		toolItems.Add(combinedConsoleWindow);

		pioDebuggerWindow.QueryRequested += activators.ActivatePioDebugger;
		toolItems.Add(pioDebuggerWindow);

		// Commands, context commands and toolbar commands are registered in that order, once every
		// window and handler above exists.
		RegisterCommands(common);
		RegisterContextCommands(common);
		RegisterToolbarCommands(common);
	}

	/// <summary>
	/// With separate consoles, each requested console is activated on its own. With the combined
	/// window, either flag activates that single window once. For example, (true, true) gives two
	/// activations in separate mode but one in combined mode.
	/// </summary>
	public void ActivateConsoles(bool programConsole, bool gdbServerConsole)
	{
		if (ConsoleWindowSet.UseSeparateConsoles)
		{
			if (programConsole)
				launchState.ProgramConsole.ActivateConsole(ConsoleActivationReason.ConsoleChanged);
			if (gdbServerConsole)
			{
				launchState.GdbServerConsole.ActivateConsole(ConsoleActivationReason.ConsoleChanged);
				return;
			}
		}
		else if (programConsole | gdbServerConsole)
			combinedConsoleWindow.ActivateWithReason(ConsoleActivationReason.ConsoleChanged, null);
	}

	/// <summary>
	/// The IDE returned to design mode after a session (DebugSessionHandler): when the session had
	/// its program console redirected to the package's console and that console had a terminal,
	/// the program console is shown again so that the program's last output stays in view.
	/// </summary>
	internal void OnDebugSessionEnded(bool consoleWasRedirected, bool restoreTerminal)
	{
		// Both flags must be set. A redirected console without a terminal to restore leaves the
		// windows as they are.
		if (consoleWasRedirected && restoreTerminal)
			ActivateConsoles(true, false);
	}

	/// <summary>
	/// Shows the package's output panes, which ApplyProjectState hides while the startup project is
	/// not a VisualGDB one, before a command starts a session of its own (a custom GDB session, a
	/// quick CMake debug, a tracing session) that writes to them.
	/// </summary>
	internal void EnsureOutputPaneAccess()
	{
		ConsoleFocusService.ShowOutputPanes(true);
	}

	/// <summary>
	/// Reads a DWORD flag from HKLM. In a 64-bit process (IntPtr.Size 8) Registry.LocalMachine
	/// shows the 64-bit view, so the path goes through Wow6432Node explicitly to reach the 32-bit
	/// location.
	/// </summary>
	public static bool AssumeAndroidIsEnabled
	{
		get
		{
			string versionPath = IntPtr.Size == 8 ? @"SOFTWARE\Wow6432Node" : "SOFTWARE";
			string key = versionPath + @"\Dravidor\VisualGDB\Settings\Android";

			// A missing key gives a null regKey. The null-conditional then yields null, and the
			// property returns false.
			using (var regKey = Registry.LocalMachine.OpenSubKey(key))
			{
				object enabled = regKey?.GetValue("Enabled");
				// Only a DWORD value counts. A value of 1 gives true and 0 gives false, and a
				// string value such as "1" is not an int, so it gives false.
				if (enabled is int value)
					return value != 0;
				return false;
			}
		}
	}

	/// <summary>
	/// Compares the install root with the VISUALGDB_DIR variable, ignoring case, and checks
	/// LOCALAPPDATA. Each mismatch asks the user before writing a user-level variable. That write
	/// does not change the running process's environment, which is why a restart is requested.
	/// </summary>
	void ValidateEnvironment()
	{
		var vgdbDir = GetVisualGDBRootDir();

		// Trailing backslashes are trimmed so that "C:\X\" compares equal to "C:\X", the form
		// Path.GetDirectoryName returns. If the variable is unset it stays null, the comparison is
		// non-zero and the user is prompted.
		var vgdbDirOnPath = Environment.GetEnvironmentVariable("VISUALGDB_DIR");
		if (vgdbDirOnPath != null)
			vgdbDirOnPath = vgdbDirOnPath.TrimEnd('\\');

		// An empty PATH is replaced with the system directory for this process only, so that later
		// tool launches can still find system binaries.
		if (Environment.GetEnvironmentVariable("PATH").IsNullOrEmpty())
			Environment.SetEnvironmentVariable("PATH", Environment.SystemDirectory);

		if (StringComparer.InvariantCultureIgnoreCase.Compare(vgdbDir, vgdbDirOnPath) != 0 && ErrorReporter.AskYesNo(string.Format("The {0} environment variable is not set correctly. Do you want to set it to {1}?", "VISUALGDB_DIR", vgdbDir)))
		{
			Environment.SetEnvironmentVariable("VISUALGDB_DIR", vgdbDir, EnvironmentVariableTarget.User);
			ErrorReporter.ShowError("Environment updated. Please restart Visual Studio using Start menu (or re-login to ensure the changes take effect).");
		}

		if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LOCALAPPDATA")) && ErrorReporter.AskYesNo("The LOCALAPPDATA environment variable is not set correctly. Do you want to set it to " + AppHost.LocalAppDataDirectory + "?"))
		{
			Environment.SetEnvironmentVariable("LOCALAPPDATA", AppHost.LocalAppDataDirectory, EnvironmentVariableTarget.User);
			ErrorReporter.ShowError("Environment updated. Please restart Visual Studio using Start menu (or relogin to ensure the changes take effect).");
		}
	}

	/// <summary>
	/// Computes the root lazily and caches it in PackageGlobals.Current, so later calls reuse the
	/// first value. Path.GetDirectoryName takes the parent of InstallDirectory, for example
	/// "C:\A\B" becomes "C:\A".
	/// </summary>
	private string GetVisualGDBRootDir()
	{
		if (PackageGlobals.Current.VisualGDBExecutableDir == null)
			PackageGlobals.Current.VisualGDBExecutableDir = Path.GetDirectoryName(AppHost.InstallDirectory);
		return PackageGlobals.Current.VisualGDBExecutableDir;
	}

	/// <summary>
	/// Each Android tool path that is empty is filled from one registry value, and only when that
	/// directory exists. Settings are saved once, at the end, if anything changed. Any exception is
	/// swallowed; if it comes before the save, the values already assigned stay on the in-memory
	/// settings object unsaved.
	/// </summary>
	void SetupAndroidPaths(VisualGDBSettings settings)
	{
		try
		{
			bool changed = false;
			if (string.IsNullOrEmpty(settings.Android.Tools.AndroidStudioPath))
			{
				// This path uses the 64-bit HKLM view through AppHost, while the SDK lookup below
				// uses the default Registry.LocalMachine view.
				var key = AppHost.GetLocalMachine64Key()?.OpenSubKey(@"SOFTWARE\Android Studio");
				if (key?.GetValue("Path") is string path && Directory.Exists(path))
				{
					settings.Android.Tools.AndroidStudioPath = path;
					changed = true;
				}
				// Each key is disposed right after its single read. The null-conditional covers
				// the case where the key does not exist.
				key?.Dispose();
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.SDKPath))
			{
				var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Android SDK Tools");
				if (key?.GetValue("Path") is string path && Directory.Exists(path))
				{
					settings.Android.Tools.SDKPath = path;
					changed = true;
				}
				key?.Dispose();
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.NDKPath))
			{
				// The NDK and ANT paths come from the per-user configuration hive of this IDE
				// instance, built from Dte.RegistryRoot plus "_Config".
				var key = Registry.CurrentUser.OpenSubKey(Dte.RegistryRoot + "_Config" + @"\setup\vs\SecondaryInstaller\AndroidNDK");
				if (key?.GetValue("NDK_HOME") is string path && Directory.Exists(path))
				{
					settings.Android.Tools.NDKPath = path;
					changed = true;
				}
				key?.Dispose();
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.ANTPath))
			{
				var key = Registry.CurrentUser.OpenSubKey(Dte.RegistryRoot + "_Config" + @"\setup\vs\SecondaryInstaller\Ant");
				if (key?.GetValue("ANT_HOME") is string path && Directory.Exists(path))
				{
					settings.Android.Tools.ANTPath = path;
					changed = true;
				}
				key?.Dispose();
			}
			if (string.IsNullOrEmpty(settings.Android.Tools.JDKPath))
			{
				// The JDK lookup has its own try, so a failure there does not skip saving the
				// paths found above. changed is set whenever GetJDKPath returns without throwing,
				// whatever it returns.
				try
				{
					settings.Android.Tools.JDKPath = JdkTools.GetJDKPath();
					changed = true;
				}
				catch
				{
				}
			}

			if (changed)
				settings.Save();
		}
		catch
		{
		}
	}


	/// <summary>
	/// Interlocked.Exchange takes WindowHost and leaves null in its place, so concurrent or
	/// repeated calls dispose the host at most once. That disposal runs on a new thread, so Dispose
	/// does not wait for it.
	/// </summary>
	public void Dispose()
	{
		deadlockWatchdog?.Dispose();
		buildManagerHook?.Dispose();

		var builder = Interlocked.Exchange(ref WindowHost, null);
		if (builder != null)
			new System.Threading.Thread(builder.Dispose).Start();

		commandHandlers?.Dispose();
		commandHandlers = null;
		solutionEventSink?.Dispose();
	}


	/// <summary>
	/// Connects the shell debugger to the GDB engine watcher with the engine GUID and port supplier
	/// id. The watcher calls shouldRedirectToVisualGDB and queryProjectInformation back. Failures
	/// are reported, not thrown, so startup continues without redirection.
	/// </summary>
	void RegisterVisualGDBDebugEngine()
	{
		try
		{
			// The DTE object is cast to the OLE IServiceProvider so the managed ServiceProvider
			// wrapper can fetch SVsShellDebugger from it.
			Microsoft.VisualStudio.Shell.ServiceProvider serviceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte);
			Microsoft.VisualStudio.Shell.Interop.IVsDebugger debugger = (Microsoft.VisualStudio.Shell.Interop.IVsDebugger)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsShellDebugger));
			settingsStore = new ModernGDBDebugEngineWatcher.SettingsStore(shouldRedirectToVisualGDB);
			sessionState = new ModernGDBDebugEngineWatcher.SessionState(queryProjectInformation);
			ModernGDBDebugEngineWatcher.GetInstance().Initialize(
							debugger,
							settingsStore,
							sessionState,
							"UseStartDebugWithGDBCommand.exe",
							GDBDebugEngine.EngineGuid,
							GDBPortSupplier.Id);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(ex);
		}
	}

	/// <summary>
	/// Looks up the project by name and serializes its launch-related info, built from the wrapped
	/// project and the settings loaded from projectFile, to a new temp file. The path comes back in
	/// generatedPath. resultPath is not used here. If the project is not found or anything throws,
	/// it returns false and generatedPath stays null.
	/// </summary>
	bool queryProjectInformation(string projectFile, string resultPath, out string generatedPath)
	{
		generatedPath = null;
		try
		{
			var project = ProjectLocator.FindProjectByName(Dte, projectFile);
			if (project == null)
				return false;

			string tmpFile = AppHost.GetTempFileName();
			XmlTools.SaveObject(LaunchSettingsFactory.CreateProjectInfo(WrapProject(project, true), ProjectFileHelper.LoadSettings(new ProjectSettingsFileInfo(projectFile))), tmpFile);
			// The temp file is left on disk. This method does not delete it.
			generatedPath = tmpFile;
			return true;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to query project information for 'launch without debugging'");
			return false;
		}
	}

	/// <summary>
	/// Decides whether a launch is taken over and builds the XML options for it. A blank exe gives
	/// false. An active Quick Debug preset wins over anything else. A ".vgdbsettings" path is
	/// resolved to a project, a ".exe" keeps a null project, and any other extension gives false.
	/// </summary>
	bool shouldRedirectToVisualGDB(string exe, string dir, out string extraParams)
	{
		try
		{
			if (string.IsNullOrWhiteSpace(exe))
			{
				Diagnostics2.Log.Info("ShouldRedirectToVisualGDBImpl() with empty launched exe.");
				extraParams = null;
				return false;
			}
			Diagnostics2.Log.Info("ShouldRedirectToVisualGDBImpl(): " + exe + " " + dir);
			// extraParams is set here so the early return for non-.exe files below leaves it null,
			// as the out parameter requires. For example, "run.py" returns false with extraParams
			// null.
			extraParams = null;
			if (QuickDebugPreset.InterceptNormalDebugging && QuickDebugPreset.LastUsedPreset != null)
			{
				Diagnostics2.Log.Info("Launching last used Quick Debug preset instead of the current project. Use the Quick Debug window to disable this option.");
				extraParams = XmlTools.SaveObjectToString(new GDBSessionLaunchOptions { QuickDebugPreset = QuickDebugPreset.LastUsedPreset, PresetFileName = QuickDebugPreset.LastUsedPreset.SavedFileName });
				return true;
			}

			Project project = null;

			// For example, "app.exe" goes on with project null, so GetLaunchOptions(this, null,
			// null) supplies the options. "x.vgdbsettings" first goes through FindProjectByName.
			if (exe != null && exe.EndsWith(".vgdbsettings", StringComparison.InvariantCultureIgnoreCase))
				project = ProjectLocator.FindProjectByName(Dte, exe);
			else if (exe != null && !exe.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
				return false;

			extraParams = XmlTools.SaveObjectToString(LaunchOptionsResolver.GetLaunchOptions(this, project, null));
			return true;
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportException(ex);
			extraParams = null;
			return false;
		}
	}

	/// <summary>
	/// hint is used as a file extension: "natvis" matches "a.NATVIS" because the test ignores case.
	/// It returns null, not an empty array, when there is no project, for a ProjectAutomation
	/// project, or on any exception.
	/// </summary>
	public string[] GetProjectNatvisFiles(Project project, string hint)
	{
		if (project == null)
		{
			Diagnostics2.Log.Info("Cannot determine the list of " + hint + " files - no main project detected");
			return null;
		}

		try
		{
			if (project is ProjectAutomation)
			{
				Diagnostics2.Log.Info(project.Name + " is not a VC++ project. Skipping search for " + hint + " files");
				return null;
			}

			// The wrapper depends on the IDE version. A null result is turned into an exception so
			// that it goes through the same logging catch below.
			var prj = VcProjectFactory.WrapProject(project.DTE.Solution, project);
			if (prj == null)
				throw new Exception("Cannot create a project wrapper for the current VS version");

			var ret = prj.AllFileObjects.Where(f => f.FullPath.EndsWith("." + hint, StringComparison.InvariantCultureIgnoreCase)).Select(f => f.FullPath).ToArray();
			Diagnostics2.Log.Info("Found " + ret.Length + " .natvis files in the current project");
			return ret;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Info("Cannot determine the list of natvis files - " + ex.Message);
			return null;
		}
	}

	/// <summary>
	/// Starts a session through IVsDebugger with one VsDebugTargetInfo aimed at the GDB engine. The
	/// exe name is a placeholder, and the real launch parameters travel as XML in bstrOptions.
	/// Unlike engine registration, errors are logged and then rethrown to the caller.
	/// </summary>
	internal void launchGDBPlatformsDebuggerHost(GDBSessionLaunchOptions parameters, bool launchWithoutDebugging = false)
	{
		try
		{
			Microsoft.VisualStudio.Shell.ServiceProvider serviceProvider = new Microsoft.VisualStudio.Shell.ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Dte);
			Microsoft.VisualStudio.Shell.Interop.IVsDebugger debugger = (Microsoft.VisualStudio.Shell.Interop.IVsDebugger)serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsShellDebugger));
			Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo info = new Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo();
			// cbSize must equal the marshaled size of the struct, and the same size is used for
			// the unmanaged buffer below.
			info.cbSize = (uint)Marshal.SizeOf(info);
			info.dlo = Microsoft.VisualStudio.Shell.Interop.DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;
			info.bstrExe = "VisualGDBUnused.exe";
			info.bstrCurDir = ".";
			info.bstrArg = null;
			info.bstrRemoteMachine = null;
			info.fSendStdoutToOutputWindow = 0;
			info.clsidCustom = GDBDebugEngine.EngineGuid;
			info.clsidPortSupplier = GDBPortSupplier.Id;
			info.bstrPortName = "$default";
			info.bstrOptions = XmlTools.SaveObjectToString(parameters, AppHost.TestContainerSerializer);
			info.grfLaunch = 0;
			// DBGLAUNCH_NoDebug is ORed into the flags for run-without-debugging.
			if (launchWithoutDebugging)
				info.grfLaunch |= (uint)Microsoft.VisualStudio.Shell.Interop.__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;

			IntPtr outputArray = Marshal.AllocCoTaskMem((int)info.cbSize);
			// fDeleteOld is false because the buffer is freshly allocated and holds no earlier
			// structure.
			Marshal.StructureToPtr(info, outputArray, false);
			try
			{
				// The count 1 matches the single structure written into the buffer.
				debugger.LaunchDebugTargets(1, outputArray);
			}
			finally
			{
				if (outputArray != IntPtr.Zero)
				{
					// DestroyStructure frees the strings the marshaler allocated for the struct's
					// string fields. FreeCoTaskMem then releases the buffer itself, in that order.
					Marshal.DestroyStructure(outputArray, typeof(Microsoft.VisualStudio.Shell.Interop.VsDebugTargetInfo));
					Marshal.FreeCoTaskMem(outputArray);
				}
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to start a debug session");
			throw;
		}
	}

	/// <summary>
	/// param must be a boxed bool, since the cast throws for anything else. When the command is
	/// null, the call does nothing.
	/// </summary>
	void updateVisualAssistCacheState(object param)
	{
		if (AndroidLogCommand != null)
			AndroidLogCommand.IsEnabled = (bool)param;
	}
}
