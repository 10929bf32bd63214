/*
 * Acts as a Visual Studio debug engine (the IDebugEngine2/IDebugEngineLaunch2 COM interfaces) that
 * drives a GDB-backed DebugSession and turns its activity into debugger events. Attach hands each
 * program to PrepareForDebugging; its callback, StartGDBSession, builds a DebugSessionHandler and
 * starts STA worker threads that prepare the session, report engine and program creation, and then
 * start GDB. Events go to the IDE through EventDispatcher: asynchronous ones are posted directly,
 * while synchronous ones are queued and released one at a time as the IDE calls
 * ContinueFromSynchronousEvent. The engine and the handler share m_Session and m_SessionHandler.
 * AbnormalDebugEnd swaps both to null atomically so teardown runs once, and FinishSession then
 * closes the handler and terminates the session. Nested helpers batch thread-window refreshes and
 * show a delayed warning about register groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Dravidor;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using BSPEngine;
using VisualGDB.GUI.WPF;
using VisualGDB.Interfaces;
using System.Diagnostics;
using ZalmeZa;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Threading;
using ZalmeZa.Commands;

namespace VisualGDB
{
    [ComVisible(true), Guid("bd40c9c5-98aa-48e4-810a-4606b94b8d6e")]
    public class GDBDebugEngine : ComHelperBase, IDebugEngine2, IDebugEngineLaunch2
    {
        /// <summary>
        /// Active debug session; it stays null until StartGDBSession receives one and is set back
        /// to null by AbnormalDebugEnd. Readers copy it to a local before using it, because
        /// teardown can clear it from another thread.
        /// </summary>
        DebugSession m_Session;
        /// <summary>
        /// Becomes true once a stop that is not the entry point arrives, or once the user stops
        /// debugging. While it is false, ending the session counts as a failure in
        /// AbnormalDebugEnd.
        /// </summary>
        bool m_bStopEventSeen;
        public static readonly Guid EngineId = new Guid(EngineIdText);
        public const string EngineIdText = "36C2842E-BEE8-400b-89B6-1C881FDB778D";
        /// <summary>
        /// Sends every event to the IDE callback and holds the queue of synchronous events waiting
        /// for ContinueFromSynchronousEvent.
        /// </summary>
        EventDispatcher m_Controller;

        /// <summary>
        /// Optional registry value in milliseconds. When it is greater than zero, StartDebugSession
        /// shows a modal delay dialog before it reports engine creation.
        /// </summary>
        readonly int m_DebugDelay;
        /// <summary>
        /// Recreated on each COM Attach call and disposed in AbnormalDebugEnd; GetRegisterWarning
        /// hands it out to callers.
        /// </summary>
        NoRegisterGroupsWarning m_StartupTimer;
        /// <summary>
        /// Created on the first attach and disposed and set to null in StopDebugging, so refresh
        /// requests that arrive after that are dropped through the null-conditional calls.
        /// </summary>
        ThreadWindowUpdater m_ThreadWindowUpdater;
        /// <summary>
        /// Ensures that the first SetException call clears all exception settings in the session
        /// before it applies the IDE's list, so settings from earlier runs do not remain.
        /// </summary>
        bool m_ExceptionsReset;
        readonly IVsUIShell m_VsUIShell;
        /// <summary>
        /// Owns the thread registry and the stop state machine for the current session;
        /// AbnormalDebugEnd swaps it to null together with m_Session.
        /// </summary>
        DebugSessionHandler m_SessionHandler;
        /// <summary>
        /// Process passed to the private Attach; StartGDBSession builds the session handler for it
        /// and ignores the callback if it is still null.
        /// </summary>
        ThreadGroup m_AttachedProcess;

        /// <summary>
        /// Asks for a thread-window refresh of the thread. Once the updater has been disposed, the
        /// request does nothing.
        /// </summary>
        internal void RequestThreadRefresh(ThreadContext thread)
        {
            m_ThreadWindowUpdater?.AddPendingThread(thread);
        }

        /// <summary>
        /// Returns a token that holds thread-window refreshes back until it is disposed. It returns
        /// null when no updater exists, and a using statement accepts a null value.
        /// </summary>
        public IDisposable SuspendThreadRefresh()
        {
            return m_ThreadWindowUpdater?.BeginSuspension();
        }

        /// <summary>
        /// True when either of the two tool windows found by GUID exists and reports being on
        /// screen. A window that was never created gives a null frame and is skipped.
        /// </summary>
        public bool IsDebugToolWindowOpen
        {
            get
            {
                IVsWindowFrame frame;
                foreach (string windowId in new string[] { "{E62CE6A0-B439-11D0-A79D-00A0C9110051}", "{B9A151CE-EF7C-4FE1-A6AA-4777E6E518F3}" })
                {
                    Guid guid = new Guid(windowId);
                    m_VsUIShell.FindToolWindow(8388608u, ref guid, out frame);
                    if (frame != null)
                    {
                        int onScreen;
                        frame.IsOnScreen(out onScreen);
                        if (onScreen != 0)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Reports NotStarted when there is no session, so callers never need to check for null.
        /// </summary>
        public GDBSessionState EngineState
        {
            get
            {
                return m_Session?.GetSessionState() ?? GDBSessionState.NotStarted;
            }
        }

        public bool IsSessionActive
        {
            get
            {
                // Copies the field to a local so that a concurrent AbnormalDebugEnd cannot clear
                // it between the null check and the state query.
                var session = m_Session;
                return session != null && session.GetSessionState() != GDBSessionState.NotStarted;
            }
        }

        internal DebugSession CurrentSession
        {
            get
            {
                return m_Session;
            }
        }

        /// <summary>
        /// Reads the optional delay, loads the package and gets the UI shell service. Without the
        /// shell the engine cannot work, so it shows an error and throws
        /// OperationCanceledException.
        /// </summary>
        public GDBDebugEngine()
        {
            m_Controller = new EventDispatcher(this);

            DebugSessionController.IsClosing = true;
            VisualGDB.VSPackage.VisualGDBPackageCommon pkg;
            // Any problem while reading the registry is swallowed, so the delay stays at zero and
            // startup goes on.
            try
            {
                var hk = ExtensibilityHelper.OpenRegistryKeyForReading(true);
                if (hk != null)
                {
                    object obj = hk.GetValue("EngineInitializationDelay");
                    if (obj is int)
                        m_DebugDelay = (int)obj;
                }
            }
            catch {}

            pkg = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(false, null);
            pkg.EnsureAddInIsInitialized(false);
            m_VsUIShell = pkg.GetService<Microsoft.VisualStudio.Shell.Interop.SVsUIShell, Microsoft.VisualStudio.Shell.Interop.IVsUIShell>();
            if (m_VsUIShell == null)
            {
                ErrorLog.ShowError("VSPackage not loaded or invalid ServiceProvider");
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Takes the IDE callback before attaching, so events raised during attach can be
        /// delivered. Each program must be a ThreadGroup. A failed program is logged and gets a
        /// synchronous destroy event, so the IDE drops it, and the call still returns S_OK.
        /// </summary>
        public int Attach(IDebugProgram2[] rgpPrograms, IDebugProgramNode2[] rgpProgramNodes, uint celtPrograms, IDebugEventCallback2 pCallback, enum_ATTACH_REASON dwReason)
        {
            m_Controller.SetCallback(pCallback);
            foreach (var p in rgpPrograms)
            {
                var tp = (ThreadGroup)p;
                try
                {
                    Attach(tp);
                }
                catch (Exception ex)
                {
                    ErrorLog.Report(ex);
                    DispatchEvent(new AD7ProgramDestroyEvent(tp, 0), true);
                }
            }
            // Replaces the register-groups warning for the new debugging run, stopping the timer
            // of the previous one.
            m_StartupTimer?.Dispose();
            m_StartupTimer = new NoRegisterGroupsWarning();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Allows only one session per engine. The process must accept this engine and must be an
        /// ExtendedDebuggedProcess, whose PrepareForDebugging later calls StartGDBSession with the
        /// created session or an error.
        /// </summary>
        private void Attach(ThreadGroup process)
        {
            if (m_ThreadWindowUpdater == null)
                m_ThreadWindowUpdater = new ThreadWindowUpdater(this);

            if (m_Session != null)
            {
                ErrorLog.ShowError("VisualGDB does not support attaching to multiple processes.");
                throw new NotSupportedException();
            }

            m_AttachedProcess = process;
            if (!process.AttachEngine(this))
                throw new Exception("The process is already being debugged");

            if (process is ExtendedDebuggedProcess edp)
                edp.PrepareForDebugging(StartGDBSession);
            else
                throw new Exception("Unsupported process type");
        }

        /// <summary>
        /// Callback from PrepareForDebugging. It stores the session, connects the handler to its
        /// events and continues startup on a separate STA thread, so this callback returns at once.
        /// A null session throws the reported error, or a generic one, and the failure is reported
        /// in the background.
        /// </summary>
        void StartGDBSession(DebugSession session, Exception error)
        {
            var proc = m_AttachedProcess;
            if (proc == null)
                return;

            try
            {
                // The handler is stored before the null check, so it already exists when
                // ReportSessionStartFailure runs AbnormalDebugEnd; that call then has a handler to
                // close.
                var handler = new DebugSessionHandler(this, m_AttachedProcess);
                m_SessionHandler = handler;
                if (session == null)
                    throw error ?? new Exception("Session object was not created properly");
                m_Session = session;
                handler.AttachSession(session);
                GetSettingsHook()?.OnDebugSessionStarting(session);
                var thr = new Thread(() => StartDebugSession(proc, handler));
                thr.SetApartmentState(ApartmentState.STA);
                thr.Start();
            }
            catch (Exception ex)
            {
                ExtensibilityHelper.RunInBackground(() => ReportSessionStartFailure(proc, session, ex));
            }
        }

        /// <summary>
        /// Goes through the active package instance to its options page. Any missing link yields
        /// null, and callers then skip the hook.
        /// </summary>
        private static DebugSessionController GetSettingsHook()
            => VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(false, null)?.EnsureAddInIsInitialized(false)?.m_OptionsPage?.SettingsHook;

        /// <summary>
        /// Runs the task on the UI thread through the value-returning helper, so the worker thread
        /// waits until the task has completed.
        /// </summary>
        private void RunBlockingTask(ThreadStart task)
        {
            ExtensibilityHelper.RunOnUiReturning<int>(() =>
            {
                task();
                return 0;
            });
        }

        /// <summary>
        /// Second startup stage, on its own STA thread. It prepares the session, tells the settings
        /// hook on the UI thread, checks that GDB has not already exited and copies the final PID
        /// options to the process. It then reports engine creation and queues the program-create
        /// event. The next stage starts only after the IDE has continued from that synchronous
        /// event.
        /// </summary>
        void StartDebugSession(ThreadGroup process, DebugSessionHandler handler)
        {
            var session = m_Session;
            try
            {
                if (session == null)
                    throw new Exception("SessionWrapper destroyed at the time of session initialization");

                session.PrepareForEngineInitialization();
                ExtensibilityHelper.RunOnUi(() => GetSettingsHook()?.OnSessionStarted(session));

                // A session that exited during preparation would produce no further events, so
                // startup is aborted here with an error instead.
                if (session.GetSessionState() == GDBSessionState.GDBExited || session.GetSessionState() == GDBSessionState.ExitedOrCrashed)
                    throw new Exception("GDB has exited prematurely");
                process.PidOptions = session.GetFinalPidOptions();

                if (m_DebugDelay > 0)
                    RunBlockingTask(() => new DebugDelayDialog(m_DebugDelay).ShowModal());
                RunBlockingTask(() => DispatchEvent(new AD7EngineCreateEvent(this)));

                // The completion handler runs from DispatchNext once the queue has drained, which
                // means GDB is started only after the IDE has accepted the program.
                QueueEvent(engine =>
                {
                    var thr = new Thread(() => RunDebugSession(process, handler));
                    thr.SetApartmentState(ApartmentState.STA);
                    thr.Start();
                }, new AD7ProgramCreateEvent(process));
            }
            catch (Exception ex)
            {
                ExtensibilityHelper.RunInBackground(() =>
                {
                    try
                    {
                        ReportSessionStartFailure(process, session, ex);
                    }
                    catch (Exception ex2)
                    {
                        Log.Errors.LogException(ex2, "failed to report GDB start exception");
                    }
                });
            }
        }

        /// <summary>
        /// Third startup stage. If StartGDB reports a failure, a stop request is recorded with
        /// IsStopping set. CompleteStop then moves the handler out of its startup state and replays
        /// any stop request that arrived during startup. Errors in CompleteStop are ignored; other
        /// errors, including an aborted start, are reported in the background.
        /// </summary>
        void RunDebugSession(ThreadGroup process, DebugSessionHandler handler)
        {
            var session = m_Session;
            try
            {
                if (!StartGDB())
                    handler.HandleStopRequest(true);
                try
                {
                    handler.CompleteStop();
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                ExtensibilityHelper.RunInBackground(() =>
                {
                    try
                    {
                        ReportSessionStartFailure(process, session, ex);
                    }
                    catch (Exception ex2)
                    {
                        Log.Errors.LogException(ex2, "failed to report session start exception");
                    }
                });
            }
        }

        /// <summary>
        /// Common failure path for all three startup stages. It detaches the engine from the
        /// process, shows a specific prompt, a formatted error window or the generic failure window
        /// (a cancellation shows nothing), and then ends the session synchronously with the failure
        /// UI suppressed.
        /// </summary>
        void ReportSessionStartFailure(ThreadGroup process, DebugSession session, Exception ex)
        {
            ErrorLog.Log(ex);
            process.AttachEngine(null);
            if (!ReportKnownError(ex))
            {
                if (ex is FormattedErrorMessageException fe)
                {
                    VisualGDB.Common_GUI.WPF.DetailedErrorWindow.Run(fe);
                }
                else if (!(ex is OperationCanceledException))
                    ExtensibilityHelper.ShowCenteredDialog(new DebuggingFailedWindow(ex, (session as GDBSessionWrapper)?.GetGDBSession()?.LaunchSettings));
            }

            AbnormalDebugEnd(true, StopKind.Graceful, true);
        }

        /// <summary>
        /// Returns true only for the two tracing-setup reasons it handles, after queuing a
        /// background prompt; any other exception falls back to the generic dialogs.
        /// </summary>
        private bool ReportKnownError(Exception ex)
        {
            var ie = ex as IncompleteTracingSetupException;
            if (ie != null)
            {
                if (ie.Reason == IncompleteTracingSetupException.NotReadyReason.Tracing)
                {
                    ExtensibilityHelper.RunInBackground(() =>
                    {
                        if (ErrorLog.AskYesNo("Failed to auto-detect the tracing settings for the project. Would you like to review them manually?"))
                            ExtensibilityHelper.Host.GetOptionsPage().ShowProjectPropertiesDialog(ie.SettingsFilePath, true, typeof(VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Settings.EmbeddedTracingPropertyPage.Stub));
                    });
                    return true;
                }
                if (ie.Reason == IncompleteTracingSetupException.NotReadyReason.MissingRelocations)
                {
                    ExtensibilityHelper.RunInBackground(() =>
                    {
                        // The confirmation message appears only if the user agrees and
                        // FixRelocationRecords returns true.
                        if (ErrorLog.AskYesNo("The project output does not contain relocation records required for tracing it. Would you like to enable them?")
                            && VisualGDB.Backend.Embedded.MemoryExplorer.MemoryExplorerController.FixRelocationRecords(ie.SettingsFilePath, null, null))
                            ErrorLog.ShowMessage("Project settings updated. Please build it and start debugging again.");
                    });
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any exception, including one caused by having no session, becomes E_FAIL.
        /// </summary>
        public int CauseBreak()
        {
            try
            {
                m_Session.CauseBreak();
                return VSConstants.S_OK;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        /// <summary>
        /// The IDE calls this after it has handled a synchronous event; the dispatcher then sends
        /// the next queued event or runs the completion handler.
        /// </summary>
        public int ContinueFromSynchronousEvent(IDebugEvent2 event2)
        {
            m_Controller.DispatchNext();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Builds a pending breakpoint from the request's location, condition and pass count. The
        /// type of breakpoint the session creates decides the wrapper class. Any failure is
        /// returned as an ErrorPendingBreakpoint with S_OK, so the IDE shows the message on the
        /// breakpoint and the call itself does not fail.
        /// </summary>
        public int CreatePendingBreakpoint(IDebugBreakpointRequest2 pBPRequest, out IDebugPendingBreakpoint2 ppPendingBP)
        {
            try
            {
                ExtensibilityHelper.TraceDebugEvent("Creating pending breakpoint...\r\n");
                var reqInfo = new BP_REQUEST_INFO[1];
                ppPendingBP = null;
                var hr = pBPRequest.GetRequestInfo(enum_BPREQI_FIELDS.BPREQI_BPLOCATION | enum_BPREQI_FIELDS.BPREQI_CONDITION | enum_BPREQI_FIELDS.BPREQI_PASSCOUNT, reqInfo);
                // A failing HRESULT from the request is passed straight back, and ppPendingBP
                // stays null.
                if (hr < 0)
                    return hr;

                var bp = BPSetMultiBreakpoint.FromRequest(reqInfo[0], m_Session);
                var handler = m_SessionHandler;

                var bi = m_Session.CreateBreakpoint(bp) ?? throw new Exception("Failed to create the breakpoint");
                if (bi is ClassicGDBBreakpoint classic)
                    ppPendingBP = new BPSetMultiBreakpoint(pBPRequest, classic, this, m_Session, handler?.Process);
                else
                    ppPendingBP = new UnmanagedPendingBreakpoint(this, handler?.Process, pBPRequest, bi, m_Session);

                ppPendingBP.SetCondition(reqInfo[0].bpCondition);
                ppPendingBP.SetPassCount(reqInfo[0].bpPassCount);

                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                ppPendingBP = new ErrorPendingBreakpoint(this, pBPRequest, ex.Message);
                return VSConstants.S_OK;
            }
        }

        public int DestroyProgram(IDebugProgram2 pProgram)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        public int GetEngineId(out Guid pguidEngine)
        {
            pguidEngine = EngineId;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only exception categories that belong to this engine's GUID are cleared; others are
        /// ignored and still succeed.
        /// </summary>
        public int RemoveAllSetExceptions(ref Guid guidType)
        {
            if (guidType == EngineId)
                m_Session?.GetExceptionBreakmode()?.RemoveAll();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// A null state clears the setting for each named exception of this engine.
        /// </summary>
        public int RemoveSetException(EXCEPTION_INFO[] pException)
        {
            if (pException != null)
            {
                foreach (var ex in pException)
                {
                    if (ex.guidType == EngineId)
                        m_Session?.GetExceptionBreakmode()?.SetExceptionState(ex.bstrExceptionName, null);
                }
            }
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Each exception of this engine is set to break when its state includes first-chance
        /// stopping. For example, a state without EXCEPTION_STOP_FIRST_CHANCE stores false, while
        /// RemoveSetException stores null.
        /// </summary>
        public int SetException(EXCEPTION_INFO[] pException)
        {
            if (pException != null)
            {
                if (!m_ExceptionsReset)
                {
                    m_ExceptionsReset = true;
                    m_Session?.GetExceptionBreakmode()?.RemoveAll();
                }

                foreach (var ex in pException)
                {
                    if (ex.guidType == EngineId)
                        m_Session?.GetExceptionBreakmode().SetExceptionState(ex.bstrExceptionName, (ex.dwState & enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE) != 0);
                }
            }
            return VSConstants.S_OK;
        }

        public int SetLocale(ushort wLangID)
        {
            return VSConstants.S_OK;
        }

        public int SetMetric(string pszMetric, object varValue)
        {
            return VSConstants.E_NOTIMPL;
        }
        public int SetRegistryRoot(string pszRegistryRoot)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Closes the handler first, which sends program-destroy events, and then terminates the
        /// session; only StopKind.Forced asks for a forced termination. Resetting the settings hook
        /// and disposing the session run on the UI thread.
        /// </summary>
        private static void FinishSession(bool synchronous, StopKind stopKind, DebugSessionHandler handler, DebugSession session)
        {
            handler?.Close(synchronous);
            session?.Terminate(stopKind == StopKind.Forced);
            ExtensibilityHelper.RunOnUi(() =>
            {
                GetSettingsHook()?.ResetCMakeDebugger();
                (session as IDisposable)?.Dispose();
            });
        }

        public int CanTerminateProcess(IDebugProcess2 pProcess)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Two launch modes. With no options and an .exe target, the program is started directly as
        /// a test runner; a fresh GUID in an environment variable names the pipe it reports
        /// through. Otherwise the options string is deserialized as GDBSessionLaunchOptions. A
        /// deserialization error is reported and returns E_FAIL with no process.
        /// </summary>
        public int LaunchSuspended(string pszServer, IDebugPort2 pPort, string pszExe, string pszArgs, string pszDir, string bstrEnv, string pszOptions, enum_LAUNCH_FLAGS dwLaunchFlags, uint hStdInput, uint hStdOutput, uint hStdError, IDebugEventCallback2 pCallback, out IDebugProcess2 ppProcess)
        {
            var port = pPort as GDBDebugPort;
            if (port == null)
                throw new NotSupportedException();

            // pszOptions is checked first, so pszExe is examined only when no options were given.
            if (pszOptions == null && pszExe.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
            {
                var startInfo = new ProcessStartInfo { FileName = pszExe, Arguments = pszArgs, WorkingDirectory = pszDir, UseShellExecute = false };
                string pipeId = Guid.NewGuid().ToString();
                startInfo.EnvironmentVariables["VISUALGDB_TEST_REPORTING_PIPE_ID"] = pipeId;
                ppProcess = new TestRunnerProcess(port, System.Diagnostics.Process.Start(startInfo), pipeId, false);
                return VSConstants.S_OK;
            }

            try
            {
                var options = XmlTools.LoadObjectFromString<GDBSessionLaunchOptions>(pszOptions, ExtensibilityHelper.GetExtraSerializationTypes());
                ppProcess = new GDBLaunchedProcess(port, options);
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                ErrorLog.Report(ex);
                ppProcess = null;
                return VSConstants.E_FAIL;
            }
        }

        /// <summary>
        /// Only ThreadGroup processes can be resumed; any other type raises ArgumentException.
        /// </summary>
        public int ResumeProcess(IDebugProcess2 pProcess)
        {
            var group = pProcess as ThreadGroup;
            if (group == null)
                throw new ArgumentException();
            group.Resume();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Sends an asynchronous event and returns false when no IDE callback is set yet. When
        /// synchronous is true, the event is raised on the calling thread; otherwise it is raised
        /// in the background.
        /// </summary>
        internal bool DispatchEvent(AD7AsyncEvent ev, bool synchronous = false)
        {
            return m_Controller.Post(ev, synchronous);
        }

        /// <summary>
        /// Queues synchronous events. The handler runs once the IDE has continued from all queued
        /// events, or at once when the list is empty.
        /// </summary>
        internal bool QueueEvent(DebugEngineHandler completionHandler, params AD7SyncEvent[] events)
        {
            return m_Controller.Enqueue(completionHandler, events);
        }

        /// <summary>
        /// Stores the wrapper in the module's Tag, so repeated calls for the same module return the
        /// same object. This assumes that no other code puts a different object in Tag.
        /// </summary>
        internal UnwrappedAD7Module GetOrCreateModule(VisualGDBExtensibility.IDebugModule module)
        {
            var existing = module.Tag as UnwrappedAD7Module;
            if (existing != null)
                return existing;

            var created = new UnwrappedAD7Module(module);
            module.Tag = created;
            return created;
        }

        /// <summary>
        /// Clears the debug-state context before starting. StartAbortedException is rethrown so
        /// that RunDebugSession reports it as a startup failure. Any other error is logged, shown
        /// either as a message suggesting root privileges or as a dialog with the diagnostic
        /// output, and returns false.
        /// </summary>
        private bool StartGDB()
        {
            var session = m_Session ?? throw new Exception("Missing session wrapper");
            DebugStateTracker.SetContext(null);
            try
            {
                session.StartSession(false);
                return true;
            }
            catch (DebugSessionState.StartAbortedException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Session.LogException(ex, "failed to start debug session");
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.ToLower().Contains("operation not permitted"))
                {
                    ErrorLog.ShowFormattedError("Failed to start debugging session. GDB has reported the following error:\n{0}\nPlease try starting gdb as root.", new object[] { ex.Message });
                }
                else
                {
                    // Falls back to an empty DiagnosticOutput when the session is not a
                    // GDBSessionWrapper or has no launch settings.
                    var output = (session as GDBSessionWrapper)?.GetGDBSession()?.LaunchSettings?.GetDiagnosticOutput(null) ?? new DiagnosticOutput();
                    var dlg = new StartErrorDialog("Failed to start GDB session", "GDB has reported the following error:", ex.Message, "(gdb begin)", output?.GetLines() ?? new string[0], "https://support.example/KB/startdiag.php", new string[0]);
                    dlg.ShowModal();
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// A failed step is not thrown to the caller. It is logged and reported as an error event
        /// on thread 1, taken from the thread cache and created there if needed.
        /// </summary>
        public void StepSession(StepKind kind, int count, int reserved)
        {
            try
            {
                m_Session.Step(kind, count);
            }
            catch (Exception ex)
            {
                Log.Execution.LogException(ex, "failed to step debug session");
                var thread = m_SessionHandler?.ThreadCache?.GetOrCreateThread(1, true);
                DispatchEvent(new AD7ErrorEvent(thread) { Message = ex.Message });
            }
        }

        /// <summary>
        /// Reports failures the same way as StepSession; the threadId argument is not used in the
        /// call to the session.
        /// </summary>
        public void ResumeSession(int threadId)
        {
            try
            {
                m_Session.Resume();
            }
            catch (Exception ex)
            {
                Log.Execution.LogException(ex, "failed to resume debug session");
                var thread = m_SessionHandler?.ThreadCache?.GetOrCreateThread(1, true);
                DispatchEvent(new AD7ErrorEvent(thread) { Message = ex.Message });
            }
        }

        public VisualGDBExtensibility.IDebugModule[] GetModules(int threadId)
        {
            return m_Session?.GetDebugModules();
        }

        /// <summary>
        /// Returns null rather than an empty sequence when no session handler or thread registry
        /// exists.
        /// </summary>
        internal IEnumerable<ThreadContext> GetThreadsForProcess(ThreadGroup process)
        {
            var handler = m_SessionHandler;
            if (handler == null)
                return null;
            var registry = handler.ThreadCache;
            if (registry == null)
                return null;
            return registry.GetThreadsOf(process);
        }

        /// <summary>
        /// Process objects that are not a ThreadGroup are ignored, and the call still returns S_OK.
        /// </summary>
        public int TerminateProcess(IDebugProcess2 pProcess)
        {
            if (pProcess is ThreadGroup group)
                TerminateDebuggedProcess(group);
            return VSConstants.S_OK;
        }

        internal void TerminateDebuggedProcess(ThreadGroup process)
        {
            StopDebugging(process, true);
        }

        /// <summary>
        /// Setting m_bStopEventSeen first marks this as a stop the user requested, so
        /// AbnormalDebugEnd shows the failure UI only if GDB has crashed. The session is ended only
        /// when the released group was the last one the registry tracked. The destroy event is
        /// always sent synchronously before the engine is detached.
        /// </summary>
        internal void StopDebugging(ThreadGroup process, bool graceful)
        {
            m_bStopEventSeen = true;
            m_ThreadWindowUpdater?.Dispose();
            m_ThreadWindowUpdater = null;
            (m_Session as IShutdownNotifiable)?.OnShutdown();

            bool lastGroup = false;
            var handler = m_SessionHandler;
            var registry = handler == null ? null : handler.ThreadCache;
            if (registry != null)
                registry.ReleaseGroup(process, out lastGroup);

            if (lastGroup)
                AbnormalDebugEnd(true, graceful ? StopKind.Graceful : StopKind.Forced, true);

            DispatchEvent(new AD7ProgramDestroyEvent(process, 0), true);
            process.AttachEngine(null);
        }

        /// <summary>
        /// Interlocked.Exchange makes the first caller take both the handler and the session, so
        /// later or concurrent calls find nulls and return. Failure UI appears only when no real
        /// stop was seen or GDB crashed, it is not suppressed, the handler is not stopping and the
        /// user did not stop the session. Cleanup runs inline or on a new thread, depending on
        /// synchronous.
        /// </summary>
        void AbnormalDebugEnd(bool synchronous, StopKind stopKind, bool suppressFailureUI)
        {
            var handler = Interlocked.Exchange(ref m_SessionHandler, null);
            var session = Interlocked.Exchange(ref m_Session, null);
            if (handler == null && session == null)
                return;

            ExtensibilityHelper.RunInBackground(() =>
            {
                m_StartupTimer?.Dispose();
                m_StartupTimer = null;
            });

            // Example: a program that exits before hitting any breakpoint leaves m_bStopEventSeen
            // false, so reportFailure is true; a crash reported as ExitedOrCrashed sets it even
            // after breakpoints were hit.
            bool reportFailure = !m_bStopEventSeen || (session != null && session.GetSessionState() == GDBSessionState.ExitedOrCrashed);
            if (reportFailure && !suppressFailureUI && (handler == null || !handler.IsStopping))
            {
                var context = (session as GDBSessionWrapper)?.GetGDBSession();
                bool isCrash = session != null && session.GetSessionState() == GDBSessionState.ExitedOrCrashed;
                if (context == null || !context.WasStoppedByUser())
                {
                    // Setting the flag here ensures the failure UI is queued no more than once for
                    // this engine.
                    m_bStopEventSeen = true;
                    var launchSettings = context != null ? context.LaunchSettings : null;
                    var hostSettings = ((ProjectContextInfo)context)?.GetHostSettings();
                    var projectSettings = context != null ? ((DisposableProjectContext)context).ProjectSettings : null;
                    ExtensibilityHelper.RunInBackground(() => ShowSessionFailureUI(launchSettings, hostSettings, projectSettings, isCrash));
                }
            }

            if (synchronous)
            {
                FinishSession(true, stopKind, handler, session);
                return;
            }
            new Thread(() => FinishSession(false, stopKind, handler, session)).Start();
        }

        /// <summary>
        /// Shows a help page or dialog only while the matching warning setting is enabled. Choosing
        /// do-not-show-again clears that setting and saves the settings.
        /// </summary>
        private void ShowSessionFailureUI(ConsoleOptions launchSettings, RemoteHostSettings hostSettings, VisualGDBProjectSettings2 projectSettings, bool gdbCrashed)
        {
            if (gdbCrashed ? ExtensibilityHelper.Host.GetSettings().Common.Debug.WarnIfGDBCrashes : ExtensibilityHelper.Host.GetSettings().Common.Debug.WarnIfNoBreakpointsAreHit)
            {
                if (DebugSessionState.TryShowFailureHelp(launchSettings, hostSettings, projectSettings))
                    return;

                DebuggingFailedWindow dlg = new DebuggingFailedWindow(gdbCrashed, launchSettings);
                ExtensibilityHelper.ShowCenteredDialog(dlg);
                if (dlg.DoNotShowAgain)
                {
                    if (gdbCrashed)
                        ExtensibilityHelper.Host.GetSettings().Common.Debug.WarnIfGDBCrashes = false;
                    else
                        ExtensibilityHelper.Host.GetSettings().Common.Debug.WarnIfNoBreakpointsAreHit = false;
                    ExtensibilityHelper.Host.GetSettings().Save();
                }
            }
        }

        /// <summary>
        /// Returns null until the first COM Attach and after AbnormalDebugEnd has disposed the
        /// warning.
        /// </summary>
        public NoRegisterGroupsWarning GetRegisterWarning()
        {
            return m_StartupTimer;
        }

        /// <summary>
        /// Timer-driven warning about a registers window that has no register groups selected.
        /// Other code calls MarkActivity to arm it and ClearPending to cancel it. The warning
        /// appears on the first tick that comes more than a second after the last MarkActivity.
        /// </summary>
        public class NoRegisterGroupsWarning : IDisposable
        {
            DateTime m_HelpMessageShownAt;
            bool m_NotificationsActive;
            System.Windows.Forms.Timer m_HelpMessageTimer;
            const int TimerInterval = 1000;

            /// <summary>
            /// Has the shape of an event handler so that it can be subscribed directly; it only
            /// disarms the pending warning.
            /// </summary>
            public void ClearPending(object sender, EventArgs e)
            {
                m_NotificationsActive = false;
            }

            public void MarkActivity()
            {
                m_HelpMessageShownAt = DateTime.Now;
                m_NotificationsActive = true;
            }

            /// <summary>
            /// The timer is created only while the warning is enabled in settings; otherwise the
            /// object stays inert and Dispose has nothing to do.
            /// </summary>
            public NoRegisterGroupsWarning()
            {
                if (ExtensibilityHelper.Host.GetSettings().Common.Debug.ShowNoRegisterGroupsWarning)
                {
                    m_HelpMessageTimer = new System.Windows.Forms.Timer();
                    m_HelpMessageTimer.Interval = TimerInterval;
                    m_HelpMessageTimer.Tick += OnTimerTick;
                    m_HelpMessageTimer.Start();
                }
            }

            /// <summary>
            /// Example: MarkActivity at t=0, with ticks every 1000 ms. At t≈1000 the elapsed time
            /// is not more than 1000, so it waits; at t≈2000 the warning is shown. On host versions
            /// 8 and 9 the warning is dropped if the tool window with the checked GUID is not
            /// visible.
            /// </summary>
            private void OnTimerTick(object sender, EventArgs e)
            {
                if (!m_NotificationsActive)
                    return;
                if ((DateTime.Now - m_HelpMessageShownAt).TotalMilliseconds > 1000)
                {
                    if (ExtensibilityHelper.Host.GetHostVersion() == 8 || ExtensibilityHelper.Host.GetHostVersion() == 9)
                    {
                        if (!(VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.IsToolWindowVisible("{CA4B8FF5-BFC7-11D2-9929-00C04F68FDAF}") ?? false))
                        {
                            m_NotificationsActive = false;
                            return;
                        }
                    }

                    // The timer is stopped before the warning is shown, so it appears no more than
                    // once for each instance. The setting is passed by reference so the warning
                    // dialog can turn it off.
                    m_HelpMessageTimer?.Stop();
                    ErrorLog.ShowWarning("Warning: it looks like you have a Registers window open with no register groups selected. Please right-click in the Registers window and enable the groups you want to see.",
                        ref ExtensibilityHelper.Host.GetSettings().Common.Debug.ShowNoRegisterGroupsWarning);
                }
            }

            public void Dispose()
            {
                if (m_HelpMessageTimer != null)
                {
                    m_HelpMessageTimer.Stop();
                    m_HelpMessageTimer.Dispose();
                    m_HelpMessageTimer = null;
                }
            }
        }

        /// <summary>
        /// Defers thread-refresh events while suspensions are active or shortly after the last one
        /// has ended. Deferred threads are gathered in a set and flushed by a 500 ms
        /// DispatcherTimer.
        /// </summary>
        private class ThreadWindowUpdater : IDisposable
        {
            private int m_ActiveSuspensions;
            private DateTime m_LastResumeTime;
            private GDBDebugEngine m_Engine;

            /// <summary>
            /// Only stops the timer; threads that are still queued are never refreshed.
            /// </summary>
            public void Dispose()
            {
                m_Timer.IsEnabled = false;
            }

            DispatcherTimer m_Timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
            HashSet<ThreadContext> m_ThreadsToRefresh = new HashSet<ThreadContext>();

            public ThreadWindowUpdater(GDBDebugEngine engine)
            {
                m_Engine = engine;
                m_Timer.Tick += OnTimerTick;
            }

            /// <summary>
            /// Takes the queued threads under the lock and stops the timer, then sends each one
            /// back through AddPendingThread. If refreshing has become blocked again in the
            /// meantime, that call queues the thread again and restarts the timer.
            /// </summary>
            private void OnTimerTick(object sender, EventArgs e)
            {
                if (CanRefresh)
                {
                    ThreadContext[] toUpdate;
                    lock (m_ThreadsToRefresh)
                    {
                        toUpdate = m_ThreadsToRefresh.ToArray();
                        m_ThreadsToRefresh.Clear();
                    }

                    m_Timer.IsEnabled = false;
                    foreach (var t in toUpdate)
                        AddPendingThread(t);
                }
            }

            public IDisposable BeginSuspension()
            {
                return new ThreadWindowSuspension(this);
            }

            /// <summary>
            /// Refreshing is allowed when no suspension is active and at least
            /// ThreadWindowWorkaroundDelay ms have passed since the last one ended. Example: with a
            /// delay of 300, a request 100 ms after a suspension is disposed is deferred, and the
            /// next tick, 500 ms later, flushes it.
            /// </summary>
            private bool CanRefresh
            {
                get
                {
                    if (m_ActiveSuspensions == 0)
                        return (DateTime.Now - m_LastResumeTime).TotalMilliseconds >= ExtensibilityHelper.Host.GetSettings().Common.Debug.ThreadWindowWorkaroundDelay;
                    return false;
                }
            }

            /// <summary>
            /// When refreshing is blocked, the thread's position cache is invalidated and the
            /// thread is queued; the HashSet turns repeated requests for one thread into a single
            /// refresh.
            /// </summary>
            public void AddPendingThread(ThreadContext thread)
            {
                if (!CanRefresh)
                {
                    thread.InvalidatePositionCache();
                    lock (m_ThreadsToRefresh)
                    {
                        m_ThreadsToRefresh.Add(thread);
                    }
                    m_Timer.IsEnabled = true;
                    return;
                }

                m_Engine.DispatchEvent(new AD7ThreadRefreshEvent(thread, 0));
            }

            /// <summary>
            /// Counts nested suspensions with interlocked operations; Dispose records the resume
            /// time so that the refresh delay in CanRefresh starts from it.
            /// </summary>
            private class ThreadWindowSuspension : IDisposable
            {
                ThreadWindowUpdater m_Owner;
                public ThreadWindowSuspension(ThreadWindowUpdater owner)
                {
                    m_Owner = owner;
                    Interlocked.Increment(ref m_Owner.m_ActiveSuspensions);
                }
                public void Dispose()
                {
                    m_Owner.m_LastResumeTime = DateTime.Now;
                    Interlocked.Decrement(ref m_Owner.m_ActiveSuspensions);
                }
            }
        }

        /// <summary>
        /// Keeps the IDE's synchronous-event protocol: only one synchronous event is outstanding at
        /// a time, the rest wait in m_PendingEvents, and the collected completion handlers run
        /// after the last one has been continued. m_CallbackLock guards the callback and
        /// m_QueueLock guards the queue state.
        /// </summary>
        private class EventDispatcher
        {
            private IDebugEventCallback2 m_Callback;
            private readonly GDBDebugEngine m_Engine;
            private bool m_SyncEventPending;
            private DebugEngineHandler m_CompletionHandler;
            private object m_CallbackLock = new object();
            private object m_QueueLock = new object();
            private Queue<AD7SyncEvent> m_PendingEvents = new Queue<AD7SyncEvent>();

            public EventDispatcher(GDBDebugEngine engine)
            {
                m_Engine = engine;
            }

            public void SetCallback(IDebugEventCallback2 callback)
            {
                lock (m_CallbackLock)
                {
                    m_Callback = callback;
                }
            }

            /// <summary>
            /// Called for each ContinueFromSynchronousEvent. When no synchronous event is pending,
            /// it does nothing. Otherwise it sends the next queued event, or, once the queue is
            /// empty, clears the pending flag and runs the collected handler outside the lock.
            /// </summary>
            public void DispatchNext()
            {
                AD7SyncEvent next = null;
                DebugEngineHandler handler = null;
                lock (m_QueueLock)
                {
                    if (!m_SyncEventPending)
                        return;
                    if (m_PendingEvents.Count > 0)
                        next = m_PendingEvents.Dequeue();
                    else
                    {
                        handler = m_CompletionHandler;
                        m_SyncEventPending = false;
                        m_CompletionHandler = null;
                    }
                }

                if (next != null)
                {
                    Send(next);
                    return;
                }
                if (handler != null)
                    handler(m_Engine);
            }

            /// <summary>
            /// Returns false and drops the event when no callback is set. Asynchronous sending
            /// moves the COM call to a background task while the lock is held only for the
            /// hand-off.
            /// </summary>
            private bool Send(AD7EventBase ev, bool synchronous = false)
            {
                lock (m_CallbackLock)
                {
                    var callback = m_Callback;
                    if (callback == null)
                        return false;
                    if (synchronous)
                        RaiseEvent(callback, ev.Program, ev);
                    else
                        ExtensibilityHelper.RunInBackground(() => RaiseEvent(callback, ev.Program, ev));
                }
                return true;
            }

            private void RaiseEvent(IDebugEventCallback2 callback, IDebugProgram2 program, AD7EventBase ev)
            {
                Guid iid = ev.EventInterface.GUID;
                callback.Event(m_Engine, null, program, ev.Thread, ev, ref iid, ev.Attributes);
            }

            /// <summary>
            /// Synchronous events must go through Enqueue so that their continuation is tracked; an
            /// event marked EVENT_SYNCHRONOUS therefore throws here.
            /// </summary>
            public bool Post(AD7AsyncEvent ev, bool synchronous = false)
            {
                if ((ev.Attributes & (uint)enum_EVENTATTRIBUTES.EVENT_SYNCHRONOUS) != 0)
                    throw new NotSupportedException();
                return Send(ev, synchronous);
            }

            /// <summary>
            /// An empty list runs the handler immediately and returns true. Otherwise the events
            /// are appended. If nothing was pending, the first one is dequeued and sent, and the
            /// handler replaces the stored one; if an event was already outstanding, the handler is
            /// chained onto the existing delegate and everything waits for DispatchNext.
            /// </summary>
            public bool Enqueue(DebugEngineHandler completionHandler, params AD7SyncEvent[] events)
            {
                if (events.Length == 0)
                {
                    if (completionHandler != null)
                        completionHandler(m_Engine);
                    return true;
                }

                AD7EventBase first = null;
                lock (m_QueueLock)
                {
                    foreach (var ev in events)
                        m_PendingEvents.Enqueue(ev);
                    if (!m_SyncEventPending)
                    {
                        m_CompletionHandler = completionHandler;
                        first = m_PendingEvents.Dequeue();
                    }
                    else
                        m_CompletionHandler += completionHandler;
                    m_SyncEventPending = true;
                }

                if (first == null)
                    return true;
                return Send(first);
            }
        }

        /// <summary>
        /// Connects one DebugSession to the engine: it turns session stop and breakpoint events
        /// into debugger events and owns the thread registry. Its small state machine defers
        /// end-of-session requests that arrive before startup has finished.
        /// </summary>
        private class DebugSessionHandler
        {
            private readonly GDBDebugEngine m_Engine;
            private DebugSession m_Session;
            private ThreadRegistry m_ThreadCache;
            private object m_StateLock;
            private SessionState m_State;
            private readonly ThreadGroup m_Process;

            public ThreadRegistry ThreadCache
            {
                get
                {
                    return m_ThreadCache;
                }
            }

            public DebugSessionHandler(GDBDebugEngine engine, ThreadGroup process)
            {
                m_StateLock = new object();
                m_State = SessionState.Idle;
                m_Engine = engine;
                m_Process = process;
            }

            private bool DispatchEvent(AD7AsyncEvent ev, bool synchronous = false)
            {
                return m_Engine.DispatchEvent(ev, synchronous);
            }

            /// <summary>
            /// Must be called before the session starts, so the stop, end-request and breakpoint
            /// events are all observed; the registry is created for the session and the process.
            /// </summary>
            public void AttachSession(DebugSession session)
            {
                m_Session = session;
                session.AddStoppedHandler(OnSessionStopped);
                session.AddEndRequestedHandler(OnEndRequested);
                session.AddBreakpointsChangedHandler(OnBreakpointsChanged);
                m_ThreadCache = new ThreadRegistry(m_Engine, session, m_Process);
            }

            /// <summary>
            /// Converts a session stop into one debugger event, checked in this order: exit,
            /// breakpoint of either kind, signal with a message, completed step, entry point, a
            /// one-time automatic resume, and finally a generic break.
            /// </summary>
            private void OnSessionStopped(object sender, SessionStoppedEventArgs args)
            {
                Log.Events.Write("GDB stop event received");
                var reason = args.Reason;
                if (reason is StopReason.Exited)
                {
                    HandleStopRequest(false);
                    return;
                }

                // Entry-point stops do not count as a real stop, so a session that only reached
                // its entry point is still reported as a failure when it ends.
                if (!(reason is StopReason.EntryPoint))
                    m_Engine.m_bStopEventSeen = true;

                var registry = m_ThreadCache;
                if (registry == null)
                {
                    Log.Events.Write("ERROR: No thread cache");
                    return;
                }

                var thread = registry.GetOrCreateThread(reason.ThreadId, true);
                if (thread == null)
                {
                    Log.Events.Write("Failed to lookup thread object for ID = " + reason.ThreadId.ToString());
                    return;
                }

                if (reason is StopReason.BreakpointHit hit && hit.Breakpoint is BPSetMultiBreakpoint multi)
                {
                    Log.Events.Write("Sending a breakpoint hit event for " + multi.Location);
                    var ev = new AD7BreakpointEvent(thread);
                    ev.BoundBreakpoints = multi.GetBoundBreakpoints(hit.ThreadId);
                    DispatchEvent(ev);
                    return;
                }

                if (reason is StopReason.BreakpointHit unmanagedHit && unmanagedHit.Breakpoint is UnmanagedPendingBreakpoint unmanaged)
                {
                    var ev = new AD7BreakpointEvent(thread);
                    ev.BoundBreakpoints = new IDebugBoundBreakpoint2[] { unmanaged };
                    DispatchEvent(ev);
                    return;
                }

                if (reason is StopReason.Signal signal && signal.Message != null)
                {
                    DispatchEvent(new AD7ErrorEvent(thread) { Message = signal.Message });
                    return;
                }

                if (reason is StopReason.StepComplete)
                {
                    DispatchEvent(new AD7StepCompleteEvent(thread));
                    return;
                }

                if (reason is StopReason.EntryPoint)
                {
                    DispatchEvent(new AD7EntryPointEvent(thread));
                    return;
                }

                // When the process asks to resume on its first stop, the flag is cleared and the
                // session is resumed on a new thread, so a stop that matches none of the checks
                // above is skipped once.
                if (((DebuggedProcessBase)m_Process)?.StartupState?.ResumeOnFirstStop ?? false)
                {
                    ((DebuggedProcessBase)m_Process).StartupState.ResumeOnFirstStop = false;
                    new Thread(() =>
                    {
                        try
                        {
                            var session = sender as DebugSession;
                            if (session != null)
                                session.Resume();
                            else
                                throw new Exception("Debug session event sender is not a debug session");
                        }
                        catch (Exception ex)
                        {
                            DispatchEvent(new AD7ErrorEvent(thread) { Message = ex.ToString() });
                        }
                    }).Start();
                    return;
                }

                DispatchEvent(new AD7BreakEvent(thread));
            }

            /// <summary>
            /// State handling: in Idle the request is only recorded as Pending; in Pending or
            /// Suspended it is ignored; in Active the session is ended asynchronously and failure
            /// UI is allowed. IsStopping is set before the state check, so it holds even for a
            /// deferred request.
            /// </summary>
            public void HandleStopRequest(bool stopping = false)
            {
                if (stopping)
                    IsStopping = true;

                lock (m_StateLock)
                {
                    var state = m_State;
                    if (state == SessionState.Idle)
                    {
                        m_State = SessionState.Pending;
                        return;
                    }
                    if (state == SessionState.Pending || state == SessionState.Suspended)
                        return;
                }

                m_Engine.AbnormalDebugEnd(false, StopKind.Graceful, false);
            }

            /// <summary>
            /// Ends the startup phase by moving Idle or Pending to Active. A request that was
            /// recorded while Pending is replayed after the lock has been released, so that
            /// AbnormalDebugEnd does not run while the lock is held.
            /// </summary>
            public void CompleteStop()
            {
                bool stopRequested = false;
                lock (m_StateLock)
                {
                    switch (m_State)
                    {
                        case SessionState.Idle:
                            m_State = SessionState.Active;
                            break;
                        case SessionState.Pending:
                            m_State = SessionState.Active;
                            stopRequested = true;
                            break;
                    }
                }

                if (stopRequested)
                    HandleStopRequest(false);
            }

            private void OnEndRequested(object sender, SessionEndRequestedEventArgs args)
            {
                HandleStopRequest(args.Stopping);
            }

            /// <summary>
            /// Collects the bind events of every affected multi-location breakpoint and queues them
            /// as synchronous events. A continuation, when present, runs only after the IDE has
            /// consumed them, and the change is marked deferred when the queue call returns true.
            /// </summary>
            private void OnBreakpointsChanged(object sender, BreakpointsChangedEventArgs args)
            {
                var events = new List<AD7SyncEvent>();
                foreach (var item in args.Items.EnsureNotNull())
                {
                    var bp = item.Breakpoint.GetPendingBreakpoint() as BPSetMultiBreakpoint;
                    if (bp != null)
                        bp.CollectBindEvents(events);
                }

                if (args.Continuation != null)
                {
                    if (m_Engine.QueueEvent(engine => args.Continuation(), events.ToArray()))
                        args.MarkDeferred();
                }
                else
                    m_Engine.QueueEvent(null, events.ToArray());
            }

            public bool IsStopping { get; private set; }

            public ThreadGroup Process
            {
                get
                {
                    return m_Process;
                }
            }

            /// <summary>
            /// Detaches from the session and destroys every group in the registry, detaching the
            /// engine from each one. The handler's own process gets a destroy event here only if
            /// the registry did not contain it, so it is reported exactly once.
            /// </summary>
            public void Close(bool synchronous)
            {
                var session = Interlocked.Exchange(ref m_Session, null);
                if (session != null)
                {
                    session.RemoveStoppedHandler(OnSessionStopped);
                    session.RemoveEndRequestedHandler(OnEndRequested);
                }

                bool processReported = false;
                var registry = Interlocked.Exchange(ref m_ThreadCache, null);
                if (registry != null)
                {
                    var groups = registry.TakeGroups();
                    if (groups != null)
                    {
                        foreach (var group in groups)
                        {
                            DispatchEvent(new AD7ProgramDestroyEvent(group, 0), synchronous);
                            if (group == m_Process)
                                processReported = true;
                            group.AttachEngine(null);
                        }
                    }
                    registry.Unsubscribe();
                }

                if (!processReported)
                    DispatchEvent(new AD7ProgramDestroyEvent(m_Process, 0), synchronous);
            }

            /// <summary>
            /// Startup and stop states for HandleStopRequest and CompleteStop.
            /// </summary>
            private enum SessionState
            {
                Active = 0,
                Idle = 1,
                Pending = 2,
                Suspended = 3,
            }
        }

        /// <summary>
        /// Forced makes FinishSession ask the session to terminate forcibly; Graceful does not.
        /// </summary>
        public enum StopKind
        {
            Graceful = 0,
            Forced = 1,
        }
    }
}
