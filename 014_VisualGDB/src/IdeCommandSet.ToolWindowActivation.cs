/*
 * Shows, fills or disables the IDE's tool windows in response to debug sessions, CodeExplorer
 * controller changes and build logs. Most Show methods take the session context, activation
 * context and debug session, and return true when they handled their window. Several are gated on
 * the AdvancedAnalysis edition and return true even after disabling their window; false means the
 * edition, session or settings did not apply. Window contents are filled through the callback
 * passed to ShowForReason, ShowToolWindow or ShowAndActivate.
 */
using System;
using CppProjectEngine.CodeExplorer;
using CppProjectEngine.CodeJumps;
using CppProjectEngine.GUI.Legacy;
using MeldeTia.Tools;
using GardaTec.Terminal.LowLevel;
using ZalmeZa.Commands;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.Subsystems;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.GUI.Portable.Analysis;
using VisualGDB.GUI.Portable.Debugging;
using VisualGDB.GUI.Portable.Embedded.PeripheralRegisters;
using VisualGDB.GUI.Portable.ToolWindows;
using VisualGDB.Integration.RaspberryPi.GUI.RaspberryPi.PIO;
using VisualGDB.Integration.RaspberryPi.Subsystems;
using VisualGDB.WPF.Adornments;
using VisualGDB.WPF.IntegrationTests;

internal partial class IdeCommandSet : CommandBase, IDisposable
{
	private CppLanguageService.CppLanguageServiceObject serviceObject;
	private CommandHandler codeExplorerCommandHandler;

	#region Methods

	/// <summary>
	/// Bounds are read from the CodeJumps settings on every call, so setting changes apply to the
	/// next popup.
	/// </summary>
	private ICodeJumpsPopup CreateCodeJumpPopup(CodeJumpRequest request)
	{
		var cjs = this.serviceObject.Settings.CodeJumps;

		return new CodeJumpPopup(serviceObject.InnerService.ThemeProvider.GetTheme(), request, new CodeJumpPopup.Bounds()
		{
			MinWidth = cjs.MinimumPopupWidth,
			MinHeight = cjs.MinimumPopupHeight,
			MaxWidth = cjs.MaximumPopupWidth,
			MaxHeight = cjs.MaximumPopupHeight
		});
	}

	void UpdateCodeExplorerCommand(object sender, CommandEventArgs e)
	{
		try
		{
			// The handler is created lazily once and reused, so every Initialize call receives the
			// same delegate.
			var handler = codeExplorerCommandHandler ?? (codeExplorerCommandHandler = new CommandHandler(ShowCodeExplorerDetails));

			if (e.Controller != null)
			{
				Diagnostics2.Log.Info("Enabling CodeExplorer command...");
				codeExplorerWindow.ShowForReason(CodeExplorerActivationReason.Other, x => x.Initialize(e.Controller, handler));
			}
			else
			{
				Diagnostics2.Log.Info("Disabling CodeExplorer command...");
				// The control's controller is cleared before deactivation so the hidden window no
				// longer points at the old controller.
				var currentControl = codeExplorerWindow.GetControl();
				if (currentControl != null)
					currentControl.Controller = null;
				codeExplorerWindow.Deactivate();
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to update CodeExplorer");
		}
	}

	void ShowCodeExplorerDetails(ICodeExplorerDetailsView view, bool explicitlyActivated)
	{
		// A null view disables the details window; otherwise explicitlyActivated decides whether
		// the window also takes activation.
		if (view == null)
		{
			codeExplorerDetailsWindow.Disable();
			return;
		}
		codeExplorerDetailsWindow.ShowAndActivate(x => x.Details = view, explicitlyActivated);
	}

	PreprocessorLensControl OpenPreprocessorLens()
	{
		PreprocessorLensControl preprocessorLensControl = null;
		// The result depends on the callback running before ShowToolWindow returns; if it does not
		// run, null is returned.
		preprocessorLensWindow.ShowToolWindow(x => preprocessorLensControl = x.LensControl, ToolWindowActivationMode.NoActivation);
		return preprocessorLensControl;
	}

	private bool ShowGdbSession(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (session != null)
		{
			gdbSessionWindow.ShowForReason(GDBSessionActivationReason.Other, x => x.Model.SetSessionWrapperFromGUIThread(session));
			return true;
		}
		return false;
	}

	private bool ShowEditorToolWindow(SessionContext context, ActivationContext activation, DebugSession session)
	{
		var editorSession = context as AndroidSessionContext;
		// Applies only to Android session contexts whose activation carries Android details.
		if (editorSession != null && activation != null && activation.Details is AndroidActivationDetails)
		{
			if (((AndroidActivationDetails)activation.Details).ShouldShowLogCat())
			{
				logCatWindow.ShowToolWindow(x =>
				{
					// A new LogCat connection is started only when the window has no device or a
					// device with a different serial number; the process filter is updated in
					// either case.
					if (x.GetDevice() == null || x.GetDevice().GetSerialNumber() != editorSession.GetDevice().GetSerialNumber())
					{
						var connection = new LogCatConnection(AndroidToolPaths.GetAdbPath(), null);
						connection.SelectDevice(editorSession.GetDevice());
						connection.Start(x, editorSession.GetDevice());
					}
					x.SetProcessFilter(editorSession.GetProcessName());
				}, ToolWindowActivationMode.Normal);
			}
			// Editor tool windows are refreshed asynchronously on the GUI context even when LogCat
			// is not shown.
			guiSyncContext.Post(UpdateEditorToolWindows, true);
			return true;
		}
		return false;
	}

	private bool ShowHardwareRegisters(SessionContext context, ActivationContext activation, DebugSession session)
	{
		// Only sessions with an embedded debug backend get the hardware registers window.
		if (session != null && context != null && session.Launch.Backend is EmbeddedDebugBackend)
		{
			embeddedRegistersWindow.ShowForReason(HardwareRegistersActivationReason.Other, null);
			return true;
		}
		return false;
	}

	private bool ShowRealTimeWatch(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (context != null && session?.GetExpressionEvaluator() != null)
		{
			var backend = session.Launch?.Backend as EmbeddedDebugBackend;
			// Requires an expression evaluator, an embedded backend and the AdvancedAnalysis
			// edition; with real-time watch disabled the window still gets the model but is shown
			// with the Inactive reason.
			if (backend != null && EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
			{
				var model = new RealTimeWatchBackend(session, backend);
				realTimeWatchWindow.ShowForReason(model.RealTimeWatchEnabled ? RealTimeWatchActivationReason.Other : RealTimeWatchActivationReason.Inactive, x => x.OnSessionStarted(model));
				return true;
			}
		}
		return false;
	}

	private bool ShowIntegrationTests(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
		{
			// A test session takes precedence over the session's IntegrationTests; when neither
			// exists, including with a null session, the window is disabled.
			var testSession = session?.GetTestSession() as IntegrationTestSession;
			if (testSession != null)
				integrationTestWindow.ShowForReason(IntegrationTestActivationReason.TestStatus, x => x.OnSessionStarted(testSession));
			else if (session?.IntegrationTests != null)
				integrationTestWindow.ShowForReason(IntegrationTestActivationReason.Other, x => x.OnSessionStarted(session.IntegrationTests, (session.Launch.Backend as EmbeddedDebugBackend)?.GetTimestampManager()));
			else
				integrationTestWindow.Disable();
			return true;
		}
		return false;
	}

	private bool ShowChronometer(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
		{
			var backend = session?.Launch.Backend as EmbeddedDebugBackend;
			// Without an embedded backend that has a timestamp manager, the chronometer is
			// disabled but the method still returns true.
			if (backend != null && backend.GetTimestampManager() != null)
				chronometerWindow.ShowForReason(ChronometerActivationReason.Other, x => x.AttachTimestampManager(session, backend.GetTimestampManager()));
			else
				chronometerWindow.Disable();
			return true;
		}
		return false;
	}

	private bool ShowLiveTracing(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
		{
			var backend = session?.Launch.Backend as EmbeddedDebugBackend;
			if (backend != null && backend.GetTracingClient() != null)
				liveTracingWindow.ShowForReason(HardwareTracingActivationReason.Other, x => x.AttachTracingClient(session, backend.GetTracingClient()));
			else
				liveTracingWindow.Disable();
			return true;
		}
		return false;
	}

	private bool ShowRawTerminal(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (session?.GetDebugSettings()?.DeviceTerminalSettings != null)
		{
			var ds = session.GetDebugSettings().DeviceTerminalSettings;
			// A raw terminal handler from the launch session gets the first chance; a null result,
			// meaning no service, counts as not handled.
			bool? handled = ((LaunchSession)session.Launch)?.TryGetService<IRawTerminalHandler>()?.TryOpenTerminal(session, ds);
			if (!handled.GetValueOrDefault())
			{
				// The device terminal settings are adjusted by reference before the connection
				// options are built from them.
				ArduinoProject.UpdateTerminalSettings(ref ds, session.GetDebugSettings(), false);
				var terminalModel = new TerminalConnectionOptions(ds, session.GetDebugSettings(), session.GetProject()?.ProjectInfo?.RawTerminalResetSequence, (ConnectionMode)((LaunchSession)session.Launch)?.Connection);
				rawTerminalWindow.ShowForReason(RawTerminalActivationReason.Other, x => x.Model?.Initialize(terminalModel));
				return true;
			}
		}
		return false;
	}

	private bool ShowProfiler(SessionContext context, ActivationContext activation, DebugSession session)
	{
		// Either an embedded backend with a profiler or a plugin backend exposing a
		// ProfilerComponent qualifies.
		if ((session?.Launch?.Backend as EmbeddedDebugBackend)?.GetProfiler() != null || ((IComponentHost)(session?.Launch.Backend as PluginBackend))?.TryGetComponent<ProfilerComponent>() != null)
		{
			profilerWindow.ShowForReason(ProfilerActivationReason.Other, x => x.AttachSession(session));
			return true;
		}
		return false;
	}

	private bool ShowSshConsole(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (session == null)
			return false;

		// The host connection is checked first for SSH; failing that, a build host using SSH or
		// WSL is used for the console.
		if (session.GetHostConnection()?.GetConnectionSettings()?.Transport == TransportType.SSH)
		{
			sshChannelWindow.ShowForReason(SSHConsoleActivationReason.Other, x => x.Connect(session.GetHostConnection().GetConnectionSettings(), session.GetDebugSettings(), null));
			return true;
		}

		var buildTransport = ((LaunchSession)session.Launch)?.GetBuildHost()?.GetConnectionSettings()?.Transport;
		if (buildTransport == TransportType.SSH || buildTransport == TransportType.WSL)
		{
			sshChannelWindow.ShowForReason(SSHConsoleActivationReason.Other, x => x.Connect(((LaunchSession)session.Launch).GetBuildHost().GetConnectionSettings(), session.GetDebugSettings(), null));
			return true;
		}
		return false;
	}

	private void ShowAdvancedBuildLog(object Sender, ProjectLoadNotifier.BuildLogEventArgs e)
	{
		// Null or empty logs disable the build log window.
		if (e.Logs.IsNullOrEmpty())
		{
			advancedBuildLogWindow.Disable();
			return;
		}

		// Nothing happens when the window is hidden and the single log failed or has warnings;
		// every other case updates the window.
		if (advancedBuildLogWindow.IsShown || e.Logs.Length != 1 || (!e.Logs[0].Summary.Failed && !e.Logs[0].Summary.HasWarnings))
		{
			// For example, a clean reflected log with a 30 second setting activates the window and
			// applies a 30 second timeout. KeepOnlyLatestBuild mode sets the timeout to 0. A
			// missing reflected log, or one with failures, warnings or information, also sets it
			// to 0 and skips activation.
			int timeout = ExtensionHost.ServiceLocator.GetSettings().AdvancedBuild.BuildWindowReactivationTimeout;
			if (ExtensionHost.ServiceLocator.GetSettings().AdvancedBuild.BuildLogMode == ProjectBuildLogMode.KeepOnlyLatestBuild)
				timeout = 0;
			bool activate = true;
			if (e.ReflectedLog == null || e.ReflectedLog.Summary.Failed || e.ReflectedLog.Summary.HasWarnings || e.ReflectedLog.Summary.HasInformation)
			{
				activate = false;
				timeout = 0;
			}

			advancedBuildLogWindow.ShowAndActivate(x => x.Controller.SetLogs(e), activate);
			if (timeout > 0)
				advancedBuildLogWindow.ApplyFlags(timeout);
		}
	}

	private bool ShowCombinedConsole(SessionContext context, ActivationContext activation, DebugSession session)
	{
		// In separate-window mode the combined console is left untouched and false is returned.
		if (ConsoleWindowSet.SeparateConsoleWindows)
			return false;

		combinedConsoleWindow.ShowForReason(ConsoleActivationReason.Other, ApplyCombinedConsoleMode);
		return true;
	}

	private void ApplyCombinedConsoleMode(ToolWindowBinding<CombinedOutputToolControl.ControllerImpl> binding)
	{
		// A request for multiple windows from the combined console switches it off through
		// DisableCombinedConsole.
		binding.Model.MultiWindowModeRequested = DisableCombinedConsole;
	}

	private void DisableCombinedConsole(object sender, EventArgs e)
	{
		// The setting is saved before the combined window is disabled and the separate consoles
		// are shown as a manual activation.
		ExtensionHost.ServiceLocator.GetSettings().Common.GUI.UseCombinedConsoleWindow = false;
		ExtensionHost.ServiceLocator.GetSettings().Save();
		combinedConsoleWindow.Disable();
		packageEventSink.ShowConsoles(ConsoleActivationReason.ManualActivation);
	}

	private bool ShowPicoDebugger(SessionContext context, ActivationContext activation, DebugSession session)
	{
		if (EditionChecker.IsAvailable(EditionChecker.Edition.AdvancedAnalysis, false))
		{
			ProjectSubsystemSettingsBase subsystemSettings;
			// Subsystem settings are read only when a session exists; a null session or settings
			// that are not Pico SDK settings disable the PIO debugger window.
			if (session == null)
				subsystemSettings = null;
			else
				subsystemSettings = ((SubsystemLaunchSession)session.Launch).Subsystem.Settings;

			if (subsystemSettings is PicoSDKProjectSubsystemSettings)
			{
				pioDebuggerWindow.ShowForReason(PIODebuggerActivationReason.Other, x => x.AttachDebugSession(session));
			}
			else
			{
				pioDebuggerWindow.Disable();
			}

			return true;
		}
		return false;
	}
	#endregion
}
