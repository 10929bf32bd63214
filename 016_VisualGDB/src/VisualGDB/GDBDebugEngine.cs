/*
 * COM debug engine that the IDE uses for GDB: it launches or wraps a target process, attaches one
 * session to it, passes break, step, resume, breakpoint and exception requests to that session,
 * and tears everything down. BeginSession's callback builds a DebugSessionHost and starts an STA
 * thread. That thread prepares GDB and sends the engine-create event, then queues the
 * program-create event. After the IDE acknowledges that event, another thread starts GDB and calls
 * NotifyResumed. Shutdown swaps out session and sessionHost with Interlocked.Exchange, so teardown
 * runs only once.
 */
namespace VisualGDB
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;
    using VisualGDB.Interfaces;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.Debugger.Interop;
    using Microsoft.VisualStudio.Shell.Interop;

    [ComVisible(true), Guid("bd40c9c5-98aa-48e4-810a-4606b94b8d6e")]
    public partial class GDBDebugEngine : ComHelperBase, IDebugEngine2, IDebugEngineLaunch2
    {
        DebugSessionWrapper session;
        /// <summary>
        /// Once true, StopAndDetachFromProcess shows the failure dialog only if GDB is found dead.
        /// It is set by an intentional shutdown, by any stop other than the entry point, and after
        /// the dialog has been shown once.
        /// </summary>
        bool suppressFailureDialog;
        public const string EngineIdText = "36C2842E-BEE8-400b-89B6-1C881FDB778D";
        public static readonly Guid EngineGuid = new Guid(GDBDebugEngine.EngineIdText);     // GDB debugging engine GUID
        /// <summary>
        /// Created first in the constructor, because every event path goes through it.
        /// </summary>
        EventDispatcher eventProcessor;
        /// <summary>
        /// Taken from the registry value EngineInitializationDelay. It stays zero when the value is
        /// missing, is not an int, or cannot be read, and zero skips the delay dialog.
        /// </summary>
        readonly int engineInitializationDelay;

        /// <summary>
        /// Recreated on every Attach and disposed through AppHost.Invoke in
        /// StopAndDetachFromProcess.
        /// </summary>
        RegisterGroupsWarning friendlyRegisterWarnings;
        /// <summary>
        /// Created on the first attach and disposed in ShutdownSession. It is null before the first
        /// attach and after shutdown, and the ?. calls below allow for that.
        /// </summary>
        ThreadWindowRefresher threadWindowVisibility;

        /// <summary>
        /// Only the first SetException call clears the existing exception break settings before
        /// applying its list; later calls only apply changes.
        /// </summary>
        bool exceptionExpressionExampleShown;
        readonly IVsUIShell uiShell;
        DebugSessionHost sessionHost;
        DebugHostBase process;

        internal void RequestThreadRefresh(DebugContext context)
        {
            threadWindowVisibility?.ScheduleRefresh(context);
        }

        public IDisposable SuspendThreadRefresh()
        {
            // Returns null when no refresher exists; a using statement accepts a null IDisposable.
            return threadWindowVisibility?.BeginSuspension();
        }

        public GDBDebugEngine()
        {
            eventProcessor = new EventDispatcher(this);
            DebugSessionHandler.DebugActive = true;

            try
            {
                var key = AppHost.OpenRegistryKey(true);
                if (key != null)
                {
                    var delay = key.GetValue("EngineInitializationDelay");
                    if (delay is int)
                        engineInitializationDelay = (int)delay;
                }
            }
            catch
            {
            }

            var package = VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(false, null);
            package.EnsureAddInIsInitialized(false);
            uiShell = package.GetService<SVsUIShell, IVsUIShell>();

            // ToolWindowsVisible depends on the UI shell, so construction stops with
            // OperationCanceledException after showing the error.
            if (uiShell == null)
            {
                ErrorReporter.ShowError("VSPackage not loaded or invalid ServiceProvider");
                throw new OperationCanceledException();
            }
        }

        #region IDebugEngineLaunch2 Members

        public int Attach(IDebugProgram2[] portsToDbg, IDebugProgramNode2[] PseudoPrograms, uint celtPrograms, IDebugEventCallback2 ad7Callback, enum_ATTACH_REASON AttachReason)
        {
            // The callback is set before any attach so that events sent during attach can be
            // delivered.
            eventProcessor.SetEventCallback(ad7Callback);

            foreach (var prog in portsToDbg)
            {
                var process = (DebugHostBase)prog;
                try
                {
                    AttachToProcess(process);
                }
                catch (Exception ex)
                {
                    // A process that fails to attach is reported and gets a synchronous
                    // ProgramDestroyEvent, and the loop then moves on to the next process; Attach
                    // still returns S_OK.
                    ErrorReporter.ReportException(ex);
                    SendDebugEvent(new ProgramDestroyEvent(process, 0u), true);
                }
            }

            friendlyRegisterWarnings?.Dispose();

            friendlyRegisterWarnings = new RegisterGroupsWarning();
            return VSConstants.S_OK;
        }

        //Only one process per instance is permitted
        void AttachToProcess(DebugHostBase process)
        {
            if (threadWindowVisibility == null)
                threadWindowVisibility = new ThreadWindowRefresher(this);

            // session is assigned only in InitializeSessionEventHandlers, so this check refuses an
            // attach once a session exists.
            if (session != null)
            {
                ErrorReporter.ShowError("VisualGDB does not support attaching to multiple processes.");
                throw new NotSupportedException();
            }

            this.process = process;

            // AttachEngine returns false when another engine already owns the process.
            if (!process.AttachEngine(this))
                throw new Exception("The process is already being debugged");

            var sessionProvider = process as ITestHost;
            // Only ITestHost processes can start a session. BeginSession later calls
            // InitializeSessionEventHandlers with a session, or with null and the exception that
            // prevented it.
            if (sessionProvider != null)
            {
                sessionProvider.BeginSession(new ISessionCallback(InitializeSessionEventHandlers));
                return;
            }

            throw new Exception("Unsupported process type");
        }

        private void InitializeSessionEventHandlers(DebugSessionWrapper session, Exception e)
        {
            var process = this.process;

            // Returns without doing anything when no process has been attached.
            if (process == null)
                return;

            try
            {
                var host = new DebugSessionHost(this, this.process);
                // The host is stored before the session check, so that the error path's
                // StopAndDetachFromProcess finds it and sends the program destroy event.
                this.sessionHost = host;

                if (session == null)
                    throw e ?? new Exception("Session object was not created properly");

                this.session = session;
                host.AttachSession(session);
                GDBDebugEngine.GetCurrentUI()?.OnDebugStarted(session);

                // Initialization continues on its own STA thread, so this callback returns without
                // waiting for GDB.
                var thread = new Thread(() => BeginInitializeSession(process, host));
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch (Exception ex2)
            {
                var ex = ex2;
                // Fatal errors are handled through AppHost.Invoke, the same route used for the
                // dialogs that HandleFatalDebuggingError shows.
                AppHost.Invoke(delegate()
                {
                    this.HandleFatalDebuggingError(process, session, ex);
                });
            }
        }

        private static DebugSessionHandler GetCurrentUI()
        {
            return VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(false, null)?.EnsureAddInIsInitialized(false)?.ConsoleFocusService?.debugSession;
        }

        void RunOnGDBSTAThread(ThreadStart start)
        {
            // The int overload waits for its value, so start has finished when this method
            // returns; the 0 result is otherwise unused.
            AppHost.Invoke<int>(
                delegate()
            {
                start();
                return 0;
            }
            );
        }

        /// <summary>
        /// The order of steps is fixed: prepare the session, fail on an early GDB exit, set the
        /// process identity, show the optional delay dialog, send the engine-create event, then
        /// queue the program-create event. Its continuation runs from ContinueFromSynchronousEvent
        /// once the IDE has acknowledged that event, and only then does
        /// FinalizeInitializationInBackground start.
        /// </summary>
        private void BeginInitializeSession(DebugHostBase process, DebugSessionHost host)
        {
            var wrapper = this.session;
            try
            {
                if (wrapper == null)
                    throw new Exception("SessionWrapper destroyed at the time of session initialization");

                wrapper.PrepareForEngineInitialization();

                AppHost.BeginInvoke(delegate
                {
                    GDBDebugEngine.GetCurrentUI()?.OnDebugStateChanged(wrapper);
                });

                // Both ExitedPrematurely and Dead count as a failed start.
                if (wrapper.GetSessionState() == GDBSessionState.ExitedPrematurely || wrapper.GetSessionState() == GDBSessionState.Dead)
                    throw new Exception("GDB has exited prematurely");

                process.Identity = wrapper.GetProcessIdentity();
                if (this.engineInitializationDelay > 0)
                    RunOnGDBSTAThread(delegate() { new EngineInitForm(this.engineInitializationDelay).ShowDialogTracked(); });

                RunOnGDBSTAThread(delegate() { SendDebugEvent(new EngineCreateEvent(this), false); });

                EnqueueEvent(delegate(GDBDebugEngine engine)
                {
                    var thread = new Thread(() => FinalizeInitializationInBackground(process, host));
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.Start();
                }, new ImmediateEvent[] { new ImmediateProgramCreateEvent(process) });
            }
            catch (Exception ex2)
            {
                var ex = ex2;
                AppHost.Invoke(delegate()
                {
                    try
                    {
                        this.HandleFatalDebuggingError(process, wrapper, ex);
                    }
                    catch (Exception reportException)
                    {
                        // Reporting runs in a delegate posted through AppHost.Invoke, so a failure there is
                        // only logged and not thrown again.
                        Diagnostics2.Log.Error(reportException, "failed to report GDB start exception");
                    }
                });
            }
        }

        private void FinalizeInitializationInBackground(DebugHostBase process, DebugSessionHost host)
        {
            var wrapper = this.session;
            try
            {
                // A failed start requests an asynchronous stop. That stop sets StopRequested, so
                // no failure dialog follows the start-error dialog, and NotifyResumed then turns
                // the pending stop into a detach. Cancellation is rethrown by StartWrapperProcess
                // and ends up in the catch below.
                if (!StartWrapperProcess())
                    host.RequestStop(true);

                // Exceptions from NotifyResumed are ignored, so they cannot trigger the
                // fatal-error path after a successful start.
                try { host.NotifyResumed(); } catch { }
            }
            catch (Exception ex2)
            {
                var ex = ex2;
                AppHost.Invoke(delegate()
                {
                    try
                    {
                        this.HandleFatalDebuggingError(process, wrapper, ex);
                    }
                    catch (Exception reportException)
                    {
                        Diagnostics2.Log.Error(reportException, "failed to report session start exception");
                    }
                });
            }
        }

        /// <summary>
        /// Reports the error and releases the process. It then shows at most one dialog: a tracing
        /// setup prompt, build error details, or the generic failure window, and none at all for
        /// cancellation. Finally it detaches with silent set to true, so StopAndDetachFromProcess
        /// adds no second dialog.
        /// </summary>
        private void HandleFatalDebuggingError(DebugHostBase process, DebugSessionWrapper session, Exception e)
        {
            ErrorReporter.ReportException(e);
            process.AttachEngine(null);

            if (!HandleInitError(e))
            {
                var tmp174 = e as BuildCommandException;
                if (tmp174 != null)
                    VisualGDB.Common_GUI.WPF.DetailedErrorWindow.Run(tmp174);
                else if (!(e is OperationCanceledException))
                    AppHost.ShowDialog(new VisualGDB.GUI.WPF.DebuggingFailedWindow(e, session?.LaunchContext?.LogSink));
            }

            StopAndDetachFromProcess(true, StopKind.Normal, true);
        }

        /// <summary>
        /// Returns true only for the two tracing setup reasons it offers to fix, and the caller
        /// then skips its own dialogs. Every other exception, including other tracing reasons,
        /// returns false.
        /// </summary>
        private bool HandleInitError(Exception e)
        {
            var se = e as IncompleteTracingSetupException;
            if (se != null)
            {
                if (se.Reason == IncompleteTracingSetupException.NotReadyReason.RelocationRecordsNotFound)
                {
                    AppHost.Invoke(delegate()
                    {
                        if (ErrorReporter.AskYesNo("Failed to auto-detect the tracing settings for the project. Would you like to review them manually?"))
                            AppHost.Instance.OpenProjectProperties(se.SettingsFilePath, true, typeof(VisualGDB.Common_GUI.WPF.Property_pages.EmbeddedTracingPropertyPage.Stub));
                    });

                    return true;
                }
                else if (se.Reason == IncompleteTracingSetupException.NotReadyReason.MissingRelocationRecordsInProjectSettings)
                {
                    AppHost.Invoke(delegate()
                    {
                        if (ErrorReporter.AskYesNo("The project output does not contain relocation records required for tracing it. Would you like to enable them?"))
                            if (VisualGDB.Backend.Embedded.MemoryExplorer.MemoryExplorerController.FixRelocationRecords(se.SettingsFilePath, null, null))
                                ErrorReporter.ShowMessage("Project settings updated. Please build it and start debugging again.");
                    });

                    return true;
                }
            }

            return false;
        }

        #endregion

        #region IDebugEngine2 Members

        public int CauseBreak()
        {
            // Any exception, including one caused by a missing session, becomes E_FAIL.
            try
            {
                session.CauseBreak();
                return VSConstants.S_OK;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        /// <summary>
        /// Each acknowledgement from the IDE moves the dispatcher forward by exactly one queued
        /// event, or runs the batch continuation once the queue is empty.
        /// </summary>
        public int ContinueFromSynchronousEvent(IDebugEvent2 eventObject)
        {
            eventProcessor.DispatchNext();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// An error from GetRequestInfo is returned as it is. Any exception after that becomes an
        /// UnresolvedBreakpoint carrying the message, with S_OK, so the breakpoint still appears in
        /// the IDE.
        /// </summary>
        public int CreatePendingBreakpoint(IDebugBreakpointRequest2 bpRequest, out IDebugPendingBreakpoint2 ppPendingBp)
        {
            try
            {
                Diagnostics2.Log.Info("Creating pending breakpoint...\r\n");

                BP_REQUEST_INFO[] bpRequestInfo = new BP_REQUEST_INFO[1];
                ppPendingBp = null;
                // Only the location, condition and pass count are requested, and the last two are
                // applied by SetCondition and SetPassCount below.
                int rc = bpRequest.GetRequestInfo(enum_BPREQI_FIELDS.BPREQI_BPLOCATION | enum_BPREQI_FIELDS.BPREQI_CONDITION | enum_BPREQI_FIELDS.BPREQI_PASSCOUNT, bpRequestInfo);

                if (rc < 0)
                    return rc;

                var location = PendingBreakpoint.CreateLocation(bpRequestInfo[0], session);
                var host = this.sessionHost;
                var bp = session.CreateBreakpoint(location) ?? throw new Exception("Failed to create the breakpoint");

                // Breakpoints that GDB sets get the full pending wrapper; every
                // other kind uses UnmanagedPendingBreakpoint, which OnSessionStopped also reports as its own bound
                // breakpoint.
                if (bp is GdbSession2.BreakpointManager.Breakpoint2 target)
                    ppPendingBp = new PendingBreakpoint(bpRequest, target, this, session, host?.Process);
                else
                    ppPendingBp = new UnmanagedPendingBreakpoint(this, host?.Process, bpRequest, bp, session);

                ppPendingBp.SetCondition(bpRequestInfo[0].bpCondition);
                ppPendingBp.SetPassCount(bpRequestInfo[0].bpPassCount);

                return VSConstants.S_OK;
            }
            catch (Exception e)
            {
                ppPendingBp = new UnresolvedBreakpoint(this, bpRequest, e.Message);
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

        public int GetEngineId(out Guid guidEngine)
        {
            guidEngine = EngineGuid;
            return VSConstants.S_OK;
        }

        public int RemoveAllSetExceptions(ref Guid guidType)
        {
            // Exception types that belong to other engines are ignored, and S_OK is still
            // returned.
            if (guidType == EngineGuid)
                session?.GetExceptionBreakmode()?.RemoveAll();

            return VSConstants.S_OK;
        }

        public int RemoveSetException(EXCEPTION_INFO[] pException)
        {
            if (pException != null)
                foreach (var ei in pException)
                    if (ei.guidType == EngineGuid)
                        session?.GetExceptionBreakmode()?.SetExceptionState(ei.bstrExceptionName, null);

            return VSConstants.S_OK;
        }

        public int SetException(EXCEPTION_INFO[] pException)
        {
            if (pException != null)
            {
                if (!exceptionExpressionExampleShown)
                {
                    exceptionExpressionExampleShown = true;
                    session?.GetExceptionBreakmode()?.RemoveAll();
                }

                foreach (var ei in pException)
                {
                    if (ei.guidType == EngineGuid)
                    {
                        // The stop flag is true only when EXCEPTION_STOP_FIRST_CHANCE is set;
                        // dwState's other bits are not used.
                        session?.GetExceptionBreakmode().SetExceptionState(ei.bstrExceptionName, (ei.dwState & enum_EXCEPTION_STATE.EXCEPTION_STOP_FIRST_CHANCE) != 0);
                    }
                }
            }

            return VSConstants.S_OK;
        }

        public int SetLocale(ushort wLangID)
        {
            return VSConstants.S_OK;
        }

        public int SetMetric(string szMetric, object varValue)
        {
            return VSConstants.E_NOTIMPL;
        }

        public int SetRegistryRoot(string pszRegistryRoot)
        {
            return VSConstants.S_OK;
        }
        #endregion

        static void DetachFromSession(bool synchronous, StopKind stopKind, DebugSessionHost host, DebugSessionWrapper session)
        {
            var sessionCopy = session;

            // The host detaches first so it stops handling session events; Terminate gets true
            // only for StopKind.Forced.
            host?.DetachSession(synchronous);
            sessionCopy?.Terminate(stopKind == StopKind.Forced);

            // Views are cleared and the session disposed on the thread used by AppHost.BeginInvoke, after the host
            // has stopped listening for its events.
            AppHost.BeginInvoke(delegate()
            {
                GDBDebugEngine.GetCurrentUI()?.ClearDebugViews();
                (sessionCopy as IDisposable)?.Dispose();
            });
        }

        public int CanTerminateProcess(IDebugProcess2 process)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// A port that is not a HostContext throws NotSupportedException. With no options and an
        /// .exe target, the program is started directly and wrapped as a TestHostSession. Otherwise
        /// options must hold serialized GDBSessionLaunchOptions, and a failure there is reported
        /// and returns E_FAIL with a null process.
        /// </summary>
        public int LaunchSuspended(string pszServer, IDebugPort2 port, string exe, string args, string dir, string env, string options, enum_LAUNCH_FLAGS launchFlags, uint hStdInput, uint hStdOutput, uint hStdError, IDebugEventCallback2 callback, out IDebugProcess2 process)
        {
            HostContext dte = (port as HostContext);

            if (dte == null)
                throw new NotSupportedException();

            if (options == null && exe.EndsWith(".exe", StringComparison.InvariantCultureIgnoreCase))
            {
                ProcessStartInfo si = new ProcessStartInfo()
                {
                    FileName = exe,
                    Arguments = args,
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                };

                // A new GUID for each launch gives the started process and the host session a
                // shared pipe ID through the environment variable.
                string pipeID = Guid.NewGuid().ToString();
                si.EnvironmentVariables["VISUALGDB_TEST_REPORTING_PIPE_ID"] = pipeID;

                process = new TestHostSession(dte, System.Diagnostics.Process.Start(si), pipeID, false);
                return VSConstants.S_OK;
            }
            
            try
            {
                GDBSessionLaunchOptions launchOptions = BSPEngine.XmlTools.LoadObjectFromString<GDBSessionLaunchOptions>(options, AppHost.TestContainerSerializer);
                process = new GDBLaunchedProcess(dte, launchOptions);
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportException(ex);
                process = null;
                return VSConstants.E_FAIL;
            }
        }

        public int ResumeProcess(IDebugProcess2 objProcess)
        {
            DebugHostBase process = objProcess as DebugHostBase;

            // A process object of another type raises ArgumentException rather than returning an
            // error HRESULT.
            if (!(objProcess is DebugHostBase))
                throw new ArgumentException();

            process.Resume();

            return VSConstants.S_OK;
        }

        internal bool SendDebugEvent(ProgramScopedEvent evt, bool synchronous = false)
        {
            // Returns false when no event callback is set yet.
            return eventProcessor.Send(evt, synchronous);
        }

        internal bool EnqueueEvent(DebugEngineCallback continuation, params ImmediateEvent[] relatedEvents)
        {
            return eventProcessor.Enqueue(continuation, relatedEvents);
        }

        internal DebugModule GetOrCreateModule(VisualGDBExtensibility.IDebugModule module)
        {
            // The wrapper is cached in module.Tag, so repeated calls for the same module return
            // the same DebugModule.
            DebugModule moduleTracker = module.Tag as DebugModule;

            if (moduleTracker != null)
                return moduleTracker;

            moduleTracker = new DebugModule(module);
            module.Tag = moduleTracker;
            return moduleTracker;
        }

        /// <summary>
        /// Returns true when StartSession succeeds. Cancellation is rethrown so that the caller's
        /// fatal-error path handles it without a dialog. Any other error shows a dialog and returns
        /// false: a message containing "operation not permitted", matched case-insensitively, gets
        /// the run-as-root hint, and all others get the start error dialog with the session log
        /// lines, or an empty list when there is no log.
        /// </summary>
        bool StartWrapperProcess()
        {
            var wrapper = this.session ?? throw new Exception("Missing session wrapper");
            // The licence check runs before the session starts: without a licence or a trial no
            // session is started.
            TelemetryReporter.a(TelemetryEvents.q);

            try
            {
                wrapper.StartSession(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                Diagnostics2.Log.Error(e, "failed to start debug session");

                if (!string.IsNullOrEmpty(e.Message) && e.Message.ToLower().Contains("operation not permitted"))
                {
                    ErrorReporter.ShowError(string.Format("Failed to start debugging session. GDB has reported the following error:\n{0}\nPlease try starting gdb as root.", e.Message));
                }
                else
                {
                    var summaryBuilder = wrapper?.LaunchContext?.LogSink?.GetLogLines(null);

                    var errMessage = new StartErrorDialog(
                            "Failed to start GDB session",
                            "GDB has reported the following error:", 
                            e.Message, 
                            "(gdb begin)",
                            summaryBuilder ?? new string[0],
                            "http://help.example/KB/startdiag.php",
                            Array.Empty<string>());
                    errMessage.ShowDialogTracked();
                    return false;
                }

                return false;
            }
        }

        public void StepSession(GdbDebugger.StepKind stepKind, int index, int mode)
        {
            try
            {
                // The mode argument is not read here.
                this.session.Step(stepKind, index);
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to step debug session");
                // The exception event is tied to thread ID 1 through the thread cache, and context
                // is null when there is no host or cache.
                DebugContext context = sessionHost?.ThreadCache?.GetOrCreateThread(1, true);
                SendDebugEvent(new ExceptionEvent(context) { InformationalText = ex.Message }, false);
            }
        }

        public void ResumeSession(int index)
        {
            try
            {
                // The index argument is not read here, and failures are reported the same way as
                // in StepSession.
                session.Resume();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to resume debug session");
                DebugContext context = sessionHost?.ThreadCache?.GetOrCreateThread(1, true);
                SendDebugEvent(new ExceptionEvent(context) { InformationalText = ex.Message }, false);
            }
        }

        public VisualGDBExtensibility.IDebugModule[] GetDebugModules(int pProcessIndex)
        {
            return this.session?.GetDebugModules();
        }

        internal IEnumerable<DebugContext> GetProcessThreads(DebugHostBase process)
        {
            // Returns null rather than an empty sequence when there is no host or thread cache.
            var host = sessionHost;
            if (host == null)
                return null;

            var cache = host.ThreadCache;
            if (cache == null)
                return null;

            return cache.GetThreadsInGroup(process);
        }

        public bool ToolWindowsVisible
        {
            get
            {
                // True as soon as either listed tool window exists and is on screen; a window that
                // has not been created is skipped.
                foreach (var s in new string[] { "{E62CE6A0-B439-11D0-A79D-00A0C9110051}", "{B9A151CE-EF7C-4FE1-A6AA-4777E6E518F3}" })
                {
                    Guid guid = new Guid(s);
                    IVsWindowFrame frame = null;

                    uiShell.FindToolWindow((uint)__VSFINDTOOLWIN.FTW_fFindFirst, ref guid, out frame);
                    if (frame != null)
                    {
                        int isVisible;
                        frame.IsOnScreen(out isVisible);
                        if (isVisible != 0)
                            return true;
                    }
                }
                
                return false;
            }
        }

        public GDBSessionState State
        {
            get
            {
                // Falls back to the enum's default value when there is no session.
                return session?.GetSessionState() ?? default(GDBSessionState);
            }
        }
        
        public bool IsSessionActive
        {
            get
            {
                var currentSession = this.session;
                // A session in the default state (NotStarted) counts as inactive.
                return (currentSession != null && currentSession.GetSessionState() != default(GDBSessionState));
            }
        }

        internal DebugSessionWrapper SessionWrapper
        {
            get
            {
                return this.session;
            }
        }

        #region Process shutdown logic

        public int TerminateProcess(IDebugProcess2 objProcess)
        {
            DebugHostBase process = objProcess as DebugHostBase;
            // Objects that are not DebugHostBase are ignored, and S_OK is returned either way.
            if (process != null)
                ShutdownProcess(process);

            return VSConstants.S_OK;
        }

        internal void ShutdownProcess(DebugHostBase process)
        {
            ShutdownSession(process, true);
        }

        #endregion

        #region VisualGDB-specific logic
        /// <summary>
        /// Setting suppressFailureDialog first marks this as an intentional shutdown. The process
        /// is removed from the thread cache, and only when that removal reports detached does the
        /// whole session stop, synchronously and silently; terminateProcess true maps to
        /// StopKind.Normal and false to Forced. The process always gets a synchronous destroy event
        /// and loses its engine link.
        /// </summary>
        internal void ShutdownSession(DebugHostBase process, bool terminateProcess)
        {
            suppressFailureDialog = true;
            threadWindowVisibility?.Dispose();
            threadWindowVisibility = null;
            this.session?.NotifyShutdown();

            bool detached = false;
            var host = this.sessionHost;
            var cache = host?.ThreadCache;
            if (cache != null)
                cache.RemoveGroup(process, out detached);

            if (detached)
                StopAndDetachFromProcess(true, terminateProcess ? StopKind.Normal : StopKind.Forced, true);

            SendDebugEvent(new ProgramDestroyEvent(process, 0u), true);
            process.AttachEngine(null);
        }

        void StopAndDetachFromProcess(bool synchronous, StopKind stopKind, bool silent)
        {
            // Both fields are taken with Interlocked.Exchange, so only the first caller goes on;
            // any later call finds both null and returns.
            var oldHost = Interlocked.Exchange(ref this.sessionHost, null);
            var oldSessionWrapper = Interlocked.Exchange(ref this.session, null);

            if (oldHost == null && oldSessionWrapper == null)
                return;

            AppHost.Invoke(delegate()
            {
                friendlyRegisterWarnings?.Dispose();
                friendlyRegisterWarnings = null;
            });

            bool gdbCrashed = oldSessionWrapper != null && oldSessionWrapper.GetSessionState() == GDBSessionState.Dead;

            // The dialog also requires silent to be false and the stop not to have been requested
            // by the host or by the launch context. Example: after a breakpoint hit,
            // suppressFailureDialog is true, so a normal end shows nothing, while finding GDB Dead
            // still shows the crash dialog.
            if ((!suppressFailureDialog || gdbCrashed) && !silent && (oldHost == null || !oldHost.StopRequested))
            {
                var commandArguments = oldSessionWrapper?.LaunchContext;
                if (commandArguments == null || !commandArguments.StopRequested)
                {
                    suppressFailureDialog = true;
                    var debugTarget = commandArguments?.LogSink;
                    var hostSettings = commandArguments?.DebugHost;
                    var projectSettings = commandArguments != null ? commandArguments.ProjectSettings : null;
                    AppHost.Invoke(delegate()
                    {
                        ReportDebuggingFailure(debugTarget, hostSettings, projectSettings, gdbCrashed);
                    });
                }
            }

            // Synchronous detach runs inline; otherwise it runs on a new thread so the caller does
            // not wait for GDB to terminate.
            if (synchronous)
            {
                DetachFromSession(true, stopKind, oldHost, oldSessionWrapper);
                return;
            }

            new Thread(() => DetachFromSession(false, stopKind, oldHost, oldSessionWrapper)).Start();
        }

        /// <summary>
        /// gdbCrashed chooses both the setting that gates the dialog and the setting that "do not
        /// show again" clears: WarnIfGDBCrashes for a crash, WarnIfNoBreakpointsAreHit otherwise.
        /// Settings are saved only when the user picks that option.
        /// </summary>
        private void ReportDebuggingFailure(GdbLogSink debugTarget, ZalmeZa.Commands.RemoteHostSettings hostSettings, VisualGDBProjectSettings2 projectSettings, bool gdbCrashed)
        {
            if (gdbCrashed ? AppHost.ActionRunner.Settings.Common.Debug.WarnIfGDBCrashes : AppHost.ActionRunner.Settings.Common.Debug.WarnIfNoBreakpointsAreHit)
            {
                // When TryShowFailureHelp returns true, the dialog is not shown.
                if (GdbCompletionHost.TryShowFailureHelp(debugTarget, hostSettings, projectSettings))
                    return;

                var window = new VisualGDB.GUI.WPF.DebuggingFailedWindow(gdbCrashed, debugTarget);
                AppHost.ShowDialog(window);

                if (window.DoNotShowAgain)
                {
                    if (gdbCrashed)
                        AppHost.ActionRunner.Settings.Common.Debug.WarnIfGDBCrashes = false;
                    else
                        AppHost.ActionRunner.Settings.Common.Debug.WarnIfNoBreakpointsAreHit = false;

                    AppHost.ActionRunner.Settings.Save();
                }
            }
        }

        public RegisterGroupsWarning GetRegistersWarning()
        {
            return friendlyRegisterWarnings;
        }

        /// <summary>
        /// Forced makes DetachFromSession pass true to Terminate, and Normal makes it pass false.
        /// </summary>
        public enum StopKind
        {
            Normal = 0,
            Forced = 1,
        }

        #endregion
    }
}
