/*
 * Follows a debug session through its lifecycle. OnDebugSessionStarting resets scanners, hooks up
 * the debug stack and registers HandleSessionDetached. OnSessionStarted attaches memory windows,
 * scanners and session wrappers and records layout, console and terminal flags.
 * HandleSessionDetached undoes that wiring and notes whether a terminal console existed.
 * OnDebuggingEnded then uses those flags to restore the layout and clears them. The static
 * IsClosing flag suppresses scanner pausing in OnDebuggerResumed.
 */
using System;
using System.Windows.Controls;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.VSPackage;
using VisualGDBExtensibility;
using Microsoft.Win32;
using EnvDTE;
using VisualGDB;
using System.Windows;
using System.IO;
using VisualGDB.Backend.Exceptions;

internal class DebugSessionController : vq1
{
	private readonly VisualGDBPackageCommon package;
	private readonly AddInServices services;
	private readonly DebugCommandHost commandHost;

	/// <summary>
	/// Does nothing when the report file is missing. The reports window is notified only if
	/// present, and the file is opened in the host only on request.
	/// </summary>
	public void OpenProfilingReport(VisualGDB.Backend.ProjectReportFileInfo reportInfo, bool raiseVisualStudio)
	{
		string fileName=reportInfo.FullPath;
		if (!File.Exists(fileName))
			return;
		services.a2?.c(ProjectReportsActivationReason.ManualActivation, m => m.Controller.OnProfilingReportCreated(reportInfo));

		if (raiseVisualStudio)
			ExtensibilityHelper.Host.k1().l1(fileName, -1, -1, default(ea5));
	}

	public void RefreshRegisterViews()
	{
		services.w1?.e1(r => r.g?.ResetCacheAndUpdateView());
	}

	/// <summary>
	/// consoleAvailable is computed before the session is cleared; OnDebuggingEnded later needs it
	/// to decide on console restore.
	/// </summary>
	private void HandleSessionDetached(DebugSessionState state)
	{
		this.consoleAvailable = state.h3()?.q(ConsoleOptions.ConsoleKind.Terminal).a != null;
		CurrentSession = null;
		try
		{
			  // Subscriber exceptions are ignored so that the rest of the cleanup still runs.
			  SessionClosed?.Invoke();
		}
		catch { }
		this.services.y.SessionWrapper = null;
		this.services.q3.SessionWrapper = null;
		foreach (var scanner in this.services.u4)
			scanner.Resume();
		this.services.p1.Available = false;
		this.services.i3.Available = false;
		this.package.GetCppLanguageServiceInstance()?.SetCurrentlyDebuggedProject(null);
	}

	public void ResetCMakeDebugger()
	{
		this.services.l5.w();

	}

	private void AttachDebugStack(DebugSessionState state, DebugStateContext context)
	{
		// Marshaled to the UI thread; every link is null-checked, so a missing tool window skips
		// the attach.
		ExtensibilityHelper.RunOnUi(() => (ExtensibilityHelper.Host.k1()?.e6() as xo)?.a?.DebugStack?.AttachGDBSession(state));
	}

	public void ForwardBreakpointUpdate(BreakpointChange change)
	{
		try
		{
			ExtensibilityHelper.RunOnUi(() => this.services.x2?.f(change));
		}
		catch { }
	}

	public event Action SessionClosed;

	private bool consoleAvailable;
	private DebugSession2 currentSession;
	/// <summary>
	/// Set in OnSessionStarted, consumed and reset in OnDebuggingEnded.
	/// </summary>
	private bool restoreLayout, restoreConsole, keepTerminalOpen;
	public static bool IsClosing;

	public DebugSession2 CurrentSession
	{
		get { return this.currentSession; }
		private set { this.currentSession = value; }
	}

	public void OnSessionStarted(DebugSession a)
	{
		var sess = a as DebugSession2;
		var state = sess?.j1;
		CurrentSession = sess;

		// Subscribers receive the same notification at a new session's start as at detach.
		SessionClosed?.Invoke();
		CppLanguageService.CppLanguageServiceObject cppLanguageServiceObject;
		var mem = state?.r1();
		var hostWrapper = state?.h;
		var memAccessor = state?.l3();

		// Checks memory windows 0 through 3 without creating any; each existing one gets the
		// accessor, which may be null when state is null.
		for (int i = 0; i < 4; i++)
		{
			var wnd = this.package.FindToolWindow(typeof(AdvancedMemoryToolWindow), i, false) as AdvancedMemoryToolWindow;
			if (wnd != null)
				wnd.p_2_2(true).AttachMemoryAccessor(i, memAccessor);
		}

		// A scanner whose Scan throws or returns false is paused until HandleSessionDetached
		// resumes it.
		foreach (var tw in this.services.u4)
		{
			bool updateCacheRes = false;
			try { updateCacheRes = tw.Scan(mem, hostWrapper, state); } catch { }
			if (!updateCacheRes)
				tw.Pause();
		}

		this.package.RaisePortableDebugEvent(new vs5.f((a22)sess?.d1));

		this.services.p1.Available = (mem != null);
		this.services.i3.Available = (hostWrapper?.g is rk1);
		this.services.y.SessionWrapper = state;
		this.services.q3.SessionWrapper = state;

		// Both flags take the same value, and a null anywhere in the chain gives false.
		this.restoreLayout = this.restoreConsole = state?.h?.g?.e3_2_2_2_2_2_2() ?? false;
		this.keepTerminalOpen = state?.i()?.DeviceTerminalSettings?.KeepOpenAfterExit ?? false;
		cppLanguageServiceObject = this.package.GetCppLanguageServiceInstance();
		// Failures resolving the debugged project are ignored.
		if (cppLanguageServiceObject != null && state != null)
			if (state.i()?.SavedFileName != null)
			{
				try
				{
					cppLanguageServiceObject.SetCurrentlyDebuggedProject(y55.p(services.q, state.i().SavedFileName)?.FullName);
				}
				catch { }
			}
	}

	private void OnDebuggingEnded(EnvDTE.dbgEventReason reason)
	{
		IsClosing = false;
		try
		{
			this.package.RaisePortableDebugEvent(new vs5.c((mq3)null));
		}
		catch { }
		// The console is restored only if HandleSessionDetached found a terminal console.
		this.services.o1(restoreLayout, this.restoreConsole && this.consoleAvailable);
		if (keepTerminalOpen)
			this.services.f3.g(null, ToolWindowActivationMode.ActivateNoFocus);
		// Cleared so that a later end without a new start does not restore again.
		restoreLayout = restoreConsole = false;
	}

	private void OnDebuggerResumed(EnvDTE.dbgEventReason reason)
	{
		// Scanners are paused on every resume unless IsClosing is set; OnDebuggingEnded clears it.
		if (!IsClosing)
			foreach (var scanner in this.services.u4)
			{
				try
				{
					scanner.Pause();
				}
				catch { }
			}
	}

	/// <summary>
	/// DebugSession2 sessions prepare tool windows and detach handling, while nd5 sessions are
	/// handed to the CMake debugger instead. The final event is raised for any session type.
	/// </summary>
	public void OnDebugSessionStarting(DebugSession a)
	{
        if (a is DebugSession2 sess)
        {
			this.services.i5.c(GDBSessionActivationReason.NewSessionStart, m => m.g?.OnSessionStarting(sess));
			foreach (var tw in this.services.u4)
				tw.Reset();

			sess.q(m => AttachDebugStack(sess.j1, m));

			// The handler captures sess, so detaching always clears the wiring for this session's
			// state.
			sess.j1.v4((sender, e) => HandleSessionDetached(sess.j1));
        }
        else if (a is nd5 ceSess)
        {
			services.i5.w();
			services.l5.c(CMakeDebuggerActivationReason.NewSessionStart, m => m.SetSession(ceSess));
        }

		package.RaisePortableDebugEvent(new vs5.e());
	}
}
