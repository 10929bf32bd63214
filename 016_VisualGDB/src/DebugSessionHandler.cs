using System;
using System.IO;
using System.Linq;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.VSPackage;

/// <summary>
/// Keeps tool windows and debugger commands in step with the debug session: attaches them on start
/// or state change and detaches them when it ends.
/// </summary>
internal class DebugSessionHandler : IDebugSessionHandler, IProjectReportViewer
{
	/// <summary>
	/// Static, so it is shared by every handler; cleared when the IDE returns to design mode.
	/// </summary>
	public static bool DebugActive;

	private readonly VisualGDBPackageCommon _package;
	private readonly AddIn _addIn;
	private readonly DebugIntegration _debugIntegration;
	private bool _hasTerminal;
	private bool _restoreConsole;
	private bool _consoleRedirected;
	private bool _keepTerminalOpen;

	/// <summary>
	/// Made by the add-in's DebugIntegration once its debugger events are hooked: the IDE entering
	/// design or run mode restores the console and clears the views.
	/// </summary>
	public DebugSessionHandler(VisualGDBPackageCommon package, AddIn addIn, DebugIntegration debugIntegration)
	{
		_package = package;
		_addIn = addIn;
		_debugIntegration = debugIntegration;
		debugIntegration.debuggerEvents.OnEnterDesignMode += OnEnterDesignMode;
		debugIntegration.debuggerEvents.OnEnterRunMode += OnEnterRunMode;
	}

	public event Action SessionChanged;

	public SessionAdapter CurrentSession
	{
		get;
		private set;
	}

	/// <summary>
	/// The IDE's report viewer (ProjectWizardComponent.ReportViewer): a report that a profiling
	/// session wrote is listed in the reports window, and opened in the editor when asked.
	/// </summary>
	public void OpenReport(ProjectReportFileInfo report, bool openInEditor)
	{
		if (File.Exists(report.FullPath))
		{
			_addIn.ProfilingReportsWindow?.ActivateWithReason(ProjectReportsActivationReason.ReportCreated, control => control.Controller.OnProfilingReportCreated(report));
			if (openInEditor)
				((ServiceHost)AppHost.ActionRunner).GetBackend().OpenDocument(report.FullPath, -1, -1, OpenDocumentFlags.None);
		}
	}

	public void RefreshRegisterView()
	{
		_addIn.embeddedRegistersWindow?.ScheduleControlAction(host => host.InnerControl?.ResetCacheAndUpdateView());
	}

	private void OnSessionClosed(GdbCompletionHost result)
	{
		// Recorded before the session is dropped, because OnEnterDesignMode later needs to know
		// whether a terminal existed.
		_hasTerminal = result.Consoles.All.Any(c => c.Type == ConsoleManager.ConsoleType.Program && c.State != null);
		CurrentSession = null;
		try
		{
			// Subscriber failures are swallowed so the command and tool cleanup below still runs.
			SessionChanged?.Invoke();
		}
		catch
		{
		}

		_addIn.StepOverInterruptsCommand.SessionWrapper = null;
		_addIn.RestartDeviceCommand.SessionWrapper = null;
		foreach (ControllerBase item in _addIn.ToolItems)
			item.Suspend();

		_addIn.AddVisualWatchCommand.Available = false;
		_addIn.AddLiveVariableCommand.Available = false;
		_package.GetCppLanguageServiceInstance()?.SetCurrentlyDebuggedProject(null);
	}

	public void ClearDebugViews()
	{
		_addIn.cmakeDebuggerWindow.Disable();
	}

	private void AttachCallStack(GdbCompletionHost result, SessionContext context)
	{
		AppHost.Invoke(() => (((ServiceHost)AppHost.ActionRunner).GetBackend()?.GetCallStackWindow() as DebugStackWindow)?.Control?.DebugStack?.AttachGDBSession(result));
	}

	public void HandleExceptionEvent(VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceSessionBase activation)
	{
		try
		{
			AppHost.Invoke(() => _addIn.toolCommands?.ActivateTraceView(activation));
		}
		catch
		{
		}
	}

	public void OnDebugStateChanged(DebugSessionWrapper session)
	{
		SessionAdapter testSession = session as SessionAdapter;
		GdbCompletionHost result = testSession?.Result;
		CurrentSession = testSession;
		SessionChanged?.Invoke();

		SessionContext context = result?.GetCommandContext();
		DebugLaunchContext arguments = result?.Context;
		var memoryAccessor = result?.GetMemoryAccessor();

		// Up to four memory windows (instances 0 to 3) are updated; instances not yet created are
		// skipped, not created.
		for (int i = 0; i < 4; i++)
		{
			AdvancedMemoryToolWindow memoryWindow = _package.FindToolWindow(typeof(AdvancedMemoryToolWindow), i, false) as AdvancedMemoryToolWindow;
			// A null accessor detaches the window when the session is not a SessionAdapter.
			if (memoryWindow != null)
				memoryWindow.GetControl(true).AttachMemoryAccessor(i, memoryAccessor);
		}

		foreach (ControllerBase item in _addIn.ToolItems)
		{
			bool attached = false;
			try
			{
				// A controller that throws or declines is cleared, so no window keeps data from an
				// earlier session.
				attached = item.QueryCommandStatus(context, arguments, result);
			}
			catch
			{
			}
			if (!attached)
				item.DisableWindow();
		}

		_addIn.AddVisualWatchCommand.Available = context != null;
		_addIn.AddLiveVariableCommand.Available = arguments?.Configuration is MbedSettingsBase;
		_addIn.StepOverInterruptsCommand.SessionWrapper = result;
		_addIn.RestartDeviceCommand.SessionWrapper = result;

		// Both flags start equal; _restoreConsole outlives the reset of _consoleRedirected until
		// design mode.
		_restoreConsole = _consoleRedirected = result?.Context?.Configuration?.IsConsoleRedirected() ?? false;
		_keepTerminalOpen = result?.Context?.ProjectSettings?.DeviceTerminalSettings?.KeepOpenAfterExit ?? false;

		var languageService = _package.GetCppLanguageServiceInstance();
		if (languageService != null && result != null)
		{
			// The language service is told which project is being debugged only when the settings
			// have a saved file name.
			if (result.Context?.ProjectSettings?.SavedFileName != null)
			{
				try
				{
					EnvDTE.Project project = ProjectLocator.FindProjectByName(_addIn.Dte2, result.Context.ProjectSettings.SavedFileName);
					languageService.SetCurrentlyDebuggedProject(project == null ? null : project.FullName);
				}
				catch
				{
				}
			}
		}
	}

	private void OnEnterDesignMode(EnvDTE.dbgEventReason reason)
	{
		DebugActive = false;

		// The console is restored only if it was redirected and the ended session had a terminal.
		_addIn.OnDebugSessionEnded(_restoreConsole, _consoleRedirected && _hasTerminal);
		if (_keepTerminalOpen)
			_addIn.RawTerminalWindow.ActivateWindow(null, ToolWindowActivationMode.Implicit);
		// Reset so the next session starts without stale redirection state.
		_restoreConsole = _consoleRedirected = false;
	}

	private void OnEnterRunMode(EnvDTE.dbgEventReason reason)
	{
		// Views are cleared only when no debug session is marked active.
		if (!DebugActive)
		{
			foreach (ControllerBase item in _addIn.ToolItems)
			{
				try
				{
					item.DisableWindow();
				}
				catch
				{
				}
			}
		}
	}

	private void OnMemoryWatchRequested(object sender, GdbCompletionHost.MemoryWatchRequest request)
	{
		if (request.Live)
			_debugIntegration.AddLiveWatch(string.Format("0x{0:x}", request.Start), request.Expression, request.Start, request.ScalarType);
		else
			_debugIntegration.ActivateWatchVariable(request.Expression, scalarType: request.ScalarType);
	}

	/// <summary>
	/// Opens the source line of an annotated region (its Line is zero-based, as the editor's); a
	/// region without a file has no location.
	/// </summary>
	private void OnGoToMemoryRegionRequested(GdbCompletionHost session, GalleRio.AnnotatedMemoryRegion region)
	{
		if (!string.IsNullOrEmpty(region?.File))
			_debugIntegration.OpenDocument(region.File, region.Line, -1, OpenDocumentFlags.None);
	}

	private void OnEditMappingsRequested(object sender, EventArgs e)
	{
		string settingsFile = ((GdbCompletionHost)sender).Context?.ProjectSettings?.SavedFileName;
		if (settingsFile != null)
			_debugIntegration.OpenProjectProperties(settingsFile, true, typeof(PathMappingPropertyPage.PathMappingPageProvider));
	}

	/// <summary>
	/// Runs the reset command of the embedded debug method (MbedSettingsBase.ResetCommand) with the
	/// target held, as the session's other commands run while it may be running.
	/// </summary>
	private void OnResetDeviceRequested(object sender, EventArgs e)
	{
		var host = (GdbCompletionHost)sender;
		string command = (host.Context?.Configuration as MbedSettingsBase)?.ResetCommand;
		if (command == null)
			return;
		using (host.Session.TryAcquireSession(false))
			host.Session.ExecuteCommandFormat("{0}", command);
	}

	public void OnDebugStarted(DebugSessionWrapper session)
	{
		SessionAdapter testSession = session as SessionAdapter;
		if (testSession != null)
		{
			_addIn.gdbSessionWindow.ActivateWithReason(GDBSessionActivationReason.SessionStarting, host => host.InnerControl?.OnSessionStarting(testSession));
			foreach (ControllerBase item in _addIn.ToolItems)
				item.ShowExistingWindow();

			// The call stack is attached only once the session reports it is ready, because a
			// context is needed first.
			testSession.WhenReady(context => AttachCallStack(testSession.Result, context));
			testSession.Result.AddClosedHandler((sender, e) => OnSessionClosed(testSession.Result));
			// The memory windows' watch and go-to requests are served by the IDE's windows.
			testSession.Result.MemoryWatchRequested += OnMemoryWatchRequested;
			testSession.Result.GoToMemoryRegionRequested += OnGoToMemoryRegionRequested;
			// The GDB session window's and the path-fix bar's requests: the project's path mapping
			// page, and the embedded debug method's reset command.
			testSession.Result.EditMappingsRequested += OnEditMappingsRequested;
			testSession.Result.ResetDeviceRequested += OnResetDeviceRequested;
			// The source bars offer path fixes for the session's files until the session ends.
			var pathFixes = new PathFixSuggestionProvider(testSession.Result);
			testSession.Result.AddClosedHandler((sender, e) => pathFixes.Dispose());
			// The debugger model follows the session's stops, resumes and end from here on.
			_package.PortableDebugger.Attach(testSession.Result.Session);
		}
		else
		{
			CMakeDebugSession cmakeSession = session as CMakeDebugSession;
			if (cmakeSession != null)
			{
				// A CMake session replaces the GDB session window with the CMake debugger window.
				_addIn.gdbSessionWindow.Disable();
				_addIn.cmakeDebuggerWindow.ActivateWithReason(CMakeDebuggerActivationReason.SessionStarted, control => control.SetSession(cmakeSession));
			}
		}
	}
}
