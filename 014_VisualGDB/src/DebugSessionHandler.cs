/*
 * Tracks the current debug session and keeps IDE commands, tool windows and the C++ language
 * service in step with it. When a session starts, GDB sessions are sent to the session window and
 * the listeners, and get target-update and close callbacks; CMake sessions go to the CMake
 * debugger window instead. OnSessionChanged gives the active session to the memory windows and to
 * each ISessionListener in commands.Commands, and records the UI-restore flags. The run-mode
 * handler later reads those flags, together with hadTerminalView, which OnSessionEnded captures.
 * Most notifications swallow exceptions so that one failing listener does not stop the rest.
 */
using System;
using System.IO;
using CppLanguageService;
using EnvDTE;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.Interfaces.Plugins;
using VisualGDB.VSPackage;

class DebugSessionHandler : DebugHandlerBase
{
	/// <summary>
	/// When true, the design-mode handler skips resetting listeners; the run-mode handler sets it
	/// back to false.
	/// </summary>
	public static bool SuppressDebugEvents;

	readonly VisualGDBPackageCommon package;
	readonly IdeCommandSet commands;
	readonly DebuggerBridge bridge;

	/// <summary>
	/// Captured when a GDB session closes and combined with shouldRestoreUI, so the terminal view
	/// is restored only if the last session had one.
	/// </summary>
	bool hadTerminalView;
	bool isActiveSession;
	bool shouldRestoreUI;
	bool keepTerminalOpen;

	public event Action SessionTerminated;

	public GdbSession Session { get; private set; }

	public void OpenProfilingReport(ProjectReportFileInfo file, bool focusEditor)
	{
		// A missing report file is ignored without touching the reports window or the editor.
		if (!File.Exists(file.FullPath))
			return;

		commands.profilingReportsWindow?.SendCommand(ProjectReportsActivationReason.LoadReport, v => v.Controller.OnProfilingReportCreated(file));
		if (focusEditor)
			ExtensionHost.ServiceLocator.GetDebuggerBridge().OpenDocumentAt(file.FullPath, -1, -1, OpenDocumentFlags.None);
	}

	public void RefreshRegisterViews()
	{
		commands.embeddedRegistersWindow?.AsyncAccess(binding => binding.Controller?.ResetCacheAndUpdateView());
	}

	private void OnSessionEnded(DebugSession session)
	{
		// Read before Session is cleared, while the closing session's view state can still be
		// reached.
		hadTerminalView = session.GetViewState()?.GetView(ViewKind.Slot.Terminal).Value != null;
		Session = null;
		try
		{
			// Subscriber exceptions are swallowed so the command cleanup below still runs.
			SessionTerminated?.Invoke();
		}
		catch
		{
		}

		commands.stepOverInterruptsCommand.SessionWrapper = null;
		commands.restartDeviceCommand.SessionWrapper = null;
		foreach (ISessionListener listener in commands.Commands)
			listener.OnSessionEnded();

		commands.addVisualWatchCommand.Available = false;
		commands.addLiveVariableCommand.Available = false;
		package.GetCppLanguageServiceInstance()?.SetCurrentlyDebuggedProject(null);
	}

	public void ReleaseCMakeDebugger()
	{
		commands.cmakeDebuggerWindow.ResetControl();
	}

	private void AttachSession(DebugSession session, SessionContext context)
	{
		// Posted to the UI thread; each null-conditional step turns a missing bridge, host or
		// package into a no-op.
		ExtensionHost.BeginInvoke(() => (ExtensionHost.ServiceLocator.GetDebuggerBridge()?.GetHost() as DebuggerPackageHost)?.Package?.DebugStack?.AttachGDBSession(session));
	}

	public void PostSessionUpdate(DebugStopInfo stopInfo)
	{
		try
		{
			ExtensionHost.BeginInvoke(() => commands.EventBridge?.NotifyStopped(stopInfo));
		}
		catch
		{
		}
	}

	public void OnSessionChanged(SessionActivation activation)
	{
		GdbSession gdbSession = activation as GdbSession;
		DebugSession session = gdbSession?.DebugSession;
		Session = gdbSession;
		SessionTerminated?.Invoke();

		SessionContext context = session?.GetContext();
		ActivationContext activationContext = session?.Activation;
		IBackgroundMemoryAccessorEx accessor = session?.GetMemoryAccessor();

		// Memory tool window instances 0 to 3 are looked up without being created. Only windows
		// that already exist get the new accessor, which is null when there is no GDB session.
		for (int i = 0; i < 4; i++)
		{
			if (package.FindToolWindow(typeof(AdvancedMemoryToolWindow), i, false) is AdvancedMemoryToolWindow memoryWindow)
				memoryWindow.GetControl(true).AttachMemoryAccessor(i, accessor);
		}

		foreach (ISessionListener listener in commands.Commands)
		{
			bool wasNotified = false;
			try
			{
				wasNotified = listener.OnSessionCreated(context, activationContext, session);
			}
			catch
			{
			}

			// A listener that returns false or throws is reset, so it does not keep state from an
			// earlier session.
			if (!wasNotified)
				listener.ResetState();
		}

		package.RaisePortableDebugEvent(new PortableDebugEvents.SessionStateChanged((ThreadInfo)gdbSession?.CurrentThread));

		commands.addVisualWatchCommand.Available = context != null;
		// Live variables are offered only for targets of type RegisterMapTarget.
		commands.addLiveVariableCommand.Available = activationContext?.Target is RegisterMapTarget;
		commands.stepOverInterruptsCommand.SessionWrapper = session;
		commands.restartDeviceCommand.SessionWrapper = session;

		// Both flags start with the same value; the run-mode handler reads them once and then
		// clears both.
		isActiveSession = shouldRestoreUI = session?.Activation?.Target?.ShouldRestoreUI() ?? false;
		keepTerminalOpen = session?.GetLaunchSettings()?.DeviceTerminalSettings?.KeepOpenAfterExit ?? false;

		CppLanguageServiceObject cppLanguageService = package.GetCppLanguageServiceInstance();
		if (cppLanguageService != null && session != null)
		{
			if (session.GetLaunchSettings()?.SavedFileName != null)
			{
				try
				{
					// If the saved launch settings file cannot be mapped to a project, the
					// language service's debugged project is left unchanged.
					Project dteProject = ProjectFinder.FindProjectByFile(commands.Dte2, session.GetLaunchSettings().SavedFileName);
					cppLanguageService.SetCurrentlyDebuggedProject(dteProject?.FullName);
				}
				catch
				{
				}
			}
		}
	}

	void DebuggerEvents_OnEnterRunMode(dbgEventReason Reason)
	{
		SuppressDebugEvents = false;
		try
		{
			package.RaisePortableDebugEvent(new PortableDebugEvents.DebugStopped(null));
		}
		catch
		{
		}

		// The terminal is restored only when the target asked for UI restore and the last closed
		// session had a terminal view.
		commands.RestoreUIAfterSession(isActiveSession, shouldRestoreUI && hadTerminalView);
		if (keepTerminalOpen)
			commands.rawTerminalWindow.Activate(null, ToolWindowActivationMode.Default);

		// Cleared so that a repeated call does not restore the UI twice.
		isActiveSession = shouldRestoreUI = false;
	}

	void DebuggerEvents_OnEnterDesignMode(dbgEventReason Reason)
	{
		if (!SuppressDebugEvents)
		{
			// Each listener is reset in its own try, so one failure does not skip the rest.
			foreach (ISessionListener listener in commands.Commands)
			{
				try
				{
					listener.ResetState();
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// DebugStarted is raised at the end for any activation, including one that is neither a GDB
	/// nor a CMake session.
	/// </summary>
	public void OnSessionStarting2(SessionActivation activation)
	{
		GdbSession gdbSession = activation as GdbSession;
		if (gdbSession != null)
		{
			commands.gdbSessionWindow.SendCommand(GDBSessionActivationReason.SessionStarting, binding => binding.Controller?.OnSessionStarting(gdbSession));
			foreach (ISessionListener listener in commands.Commands)
				listener.OnSessionStarting();

			// Both callbacks capture this session's DebugSession, so OnSessionEnded runs for it
			// once it closes.
			gdbSession.SubscribeForTargetUpdates(context => AttachSession(gdbSession.DebugSession, context));
			gdbSession.DebugSession.AddClosedHandler((sender, e) => OnSessionEnded(gdbSession.DebugSession));
		}
		else if (activation is CMakeDebugSession cmakeDebugSession)
		{
			commands.gdbSessionWindow.ResetControl();
			commands.cmakeDebuggerWindow.SendCommand(CMakeDebuggerActivationReason.SelectNewSession, control => control.SetSession(cmakeDebugSession));
		}

		package.RaisePortableDebugEvent(new PortableDebugEvents.DebugStarted());
	}
}
