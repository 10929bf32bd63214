/*
 * Connects one GDB debug session to the engine by subscribing to the session's stop, end-request
 * and breakpoint-change events and turning them into debugger events sent through the engine. A
 * stop is matched in a fixed order: exit, GDB breakpoint hit, other breakpoint hit, signal with a
 * message, step completion, entry point, resume-on-first-stop, and finally a plain break. A small
 * Running/Pausing/Stopped state machine decides whether a stop request detaches at once or waits
 * for NotifyResumed. DetachSession undoes AttachSession and reports program destruction.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
    public partial class GDBDebugEngine
    {
        private class DebugSessionHost
        {
            readonly GDBDebugEngine engine;
            DebugSessionWrapper session;
            ThreadTracker threadCache;
            object sync;
            /// <summary>
            /// Starts as Running. Only RequestStop and NotifyResumed change it, and both do so
            /// under sync.
            /// </summary>
            SessionState state;
            /// <summary>
            /// Set only by an asynchronous RequestStop; StopAndDetachFromProcess reads it through
            /// StopRequested to skip the failure dialog.
            /// </summary>
            bool stopRequested;
            readonly DebugHostBase process;

            public ThreadTracker ThreadCache
            {
                get
                {
                    return this.threadCache;
                }
            }

            public DebugSessionHost(GDBDebugEngine engine, DebugHostBase process)
            {
                this.sync = new object();
                this.state = SessionState.Running;
                this.engine = engine;
                this.process = process;
            }

            private bool SendEvent(ProgramScopedEvent debugEvent, bool synchronous = false)
            {
                return this.engine.SendDebugEvent(debugEvent, synchronous);
            }

            /// <summary>
            /// The thread cache created here is what OnSessionStopped uses to resolve thread IDs,
            /// so it must exist before stops can be reported.
            /// </summary>
            public void AttachSession(DebugSessionWrapper session)
            {
                this.session = session;
                session.Stopped += this.OnSessionStopped;
                session.EndRequested += this.OnConnectionStateChanged;
                session.BreakpointsChanged += this.OnBreakpointsModified;
                this.threadCache = new ThreadTracker(engine, session, process);
            }

            private void OnSessionStopped(object sender, SessionStoppedEventArgs e)
            {
                Diagnostics2.Log.Info("GDB stop event received");
                StopReason reason = e.Reason;

                // A process exit is not reported as a stop. It goes into the shutdown path through
                // RequestStop.
                if (reason is StopReason.Exited)
                {
                    this.RequestStop(false);
                    return;
                }

                // Any stop other than the entry point shows the target ran, so the "no breakpoint hit"
                // dialog is suppressed from here on.
                if (!(reason is StopReason.EntryPoint))
                    engine.suppressFailureDialog = true;

                var cache = this.threadCache;
                // A stop that arrives while there is no thread cache, before AttachSession or
                // after DetachSession, is logged and dropped.
                if (cache == null)
                {
                    Diagnostics2.Log.Info("ERROR: No thread cache");
                    return;
                }

                var thread = cache.GetOrCreateThread(reason.ThreadId, true);
                // A stop that cannot be tied to a thread object produces no event at all.
                if (thread == null)
                {
                    Diagnostics2.Log.Info("Failed to lookup thread object for ID = " + reason.ThreadId);
                    return;
                }

                StopReason.BreakpointHit breakpointHit = reason as StopReason.BreakpointHit;
                if (breakpointHit != null)
                {
                    // A GDB-managed pending breakpoint reports only the bound breakpoints at the
                    // hit address, so a breakpoint with several locations reports just the one
                    // that was hit.
                    var wrapper = breakpointHit.Breakpoint as PendingBreakpoint;
                    if (wrapper != null)
                    {
                        Diagnostics2.Log.Info("Sending a breakpoint hit event for " + ((object)wrapper.Target)?.ToString());
                        var notification = new BreakpointEvent(thread);
                        notification.boundBreakpoints = wrapper.FindBreakpoints(breakpointHit.Address);
                        SendEvent(notification, false);
                        return;
                    }
                }

                StopReason.BreakpointHit ownBreakpointHit = reason as StopReason.BreakpointHit;

                if (ownBreakpointHit != null)
                {
                    // A breakpoint that is not managed by GDB is itself the bound breakpoint, so
                    // the event carries exactly this one object.
                    var ownBreakpoint = ownBreakpointHit.Breakpoint as UnmanagedPendingBreakpoint;
                    if (ownBreakpoint != null)
                    {
                        var notification = new BreakpointEvent(thread);
                        notification.boundBreakpoints = new IDebugBoundBreakpoint2[] { ownBreakpoint };
                        SendEvent(notification, false);
                        return;
                    }
                }

                StopReason.Signal er = reason as StopReason.Signal;
                // A signal becomes an exception event only when it has a message. A signal without
                // one falls through the later checks and ends as a BreakEvent.
                if (er != null && er.Message != null)
                {
                    SendEvent(new ExceptionEvent(thread) { InformationalText = er.Message }, false);
                    return;
                }

                if (reason is StopReason.StepComplete)
                {
                    SendEvent(new StepCompleteEvent(thread), false);
                    return;
                }

                if (reason is StopReason.EntryPoint)
                {
                    SendEvent(new EntryPointEvent(thread), false);
                    return;
                }

                // The flag is cleared before resuming so that only one stop is skipped. The resume
                // runs on a new thread instead of inside this handler.
                if (process?.StartupState?.ResumeOnFirstStop ?? false)
                {
                    process.StartupState.ResumeOnFirstStop = false;
                    new Thread(delegate() { ResumeSessionFromSender(sender, thread); }).Start();
                    return;
                }

                // Any stop not matched above, such as a signal without a message, is reported as a
                // plain break.
                SendEvent(new BreakEvent(thread), false);
            }

            /// <summary>
            /// Failures are caught here because an unhandled exception on this worker thread would
            /// end the process. They are reported as an exception event on the stopped thread, and
            /// a sender that is not a DebugSessionWrapper counts as a failure.
            /// </summary>
            private void ResumeSessionFromSender(object sender, DebugContext thread)
            {
                try
                {
                    var session = sender as DebugSessionWrapper;
                    if (session != null)
                        session.Resume();
                    else
                        throw new Exception("Debug session event sender is not a debug session");
                }
                catch (Exception ex)
                {
                    SendEvent(new ExceptionEvent(thread) { InformationalText = ex.ToString() }, false);
                }
            }

            /// <summary>
            /// Running becomes Pausing, which defers the stop until NotifyResumed. Stopped detaches
            /// at once. Any other state is left as it is, so repeated calls before NotifyResumed
            /// add nothing. The async argument only records StopRequested.
            /// </summary>
            public void RequestStop(bool async = false)
            {
                if (async)
                    StopRequested = true;

                bool stopNow = false;

                lock (sync)
                {
                    if (state == SessionState.Running)
                        state = SessionState.Pausing;
                    else if (state == SessionState.Stopped)
                        stopNow = true;
                }

                if (stopNow)
                    engine.StopAndDetachFromProcess(false, StopKind.Normal, false);
            }

            /// <summary>
            /// Marks the end of startup. Example: a RequestStop during startup moves Running to
            /// Pausing; this method then sets Stopped and calls RequestStop again, which now takes
            /// the detach branch.
            /// </summary>
            public void NotifyResumed()
            {
                bool stopPending = false;

                lock (sync)
                {
                    if (state == SessionState.Running)
                        state = SessionState.Stopped;
                    else if (state == SessionState.Pausing)
                    {
                        state = SessionState.Stopped;
                        stopPending = true;
                    }
                }

                if (stopPending)
                    this.RequestStop(false);
            }

            private void OnConnectionStateChanged(object sender, SessionEndRequestedEventArgs e)
            {
                // When e.Stopping is true, the stop counts as requested and no failure dialog is
                // shown later.
                this.RequestStop(e.Stopping);
            }

            /// <summary>
            /// Collects events from each changed GDB-managed breakpoint into one batch; items whose
            /// Tag is not a PendingBreakpoint add nothing. If the batch is empty, EnqueueEvent runs
            /// the continuation at once and returns true.
            /// </summary>
            private void OnBreakpointsModified(object sender, BreakpointsChangedEventArgs args)
            {
                List<ImmediateEvent> notifications = new List<ImmediateEvent>();
                foreach (var item in MeldeTia.Tools.DataExtensions.EnsureNotNull(args.Items))
                {
                    var bp = item.Tag as PendingBreakpoint;

                    if (bp != null)
                        bp.CollectItems(notifications);
                }

                // When a continuation is set, MarkDeferred is called only if EnqueueEvent returns true.
                if (args.Continuation != null)
                {
                    // EnqueueEvent returns false only when the first event could not be sent
                    // because no callback is set; the continuation then stays queued.
                    if (this.engine.EnqueueEvent(delegate(GDBDebugEngine e) { args.Continuation.Invoke(); }, notifications.ToArray()))
                        args.MarkDeferred();
                }
                else
                    this.engine.EnqueueEvent(null, notifications.ToArray());
            }

            public bool StopRequested
            {
                get
                {
                    return this.stopRequested;
                }
                private set
                {
                    this.stopRequested = value;
                }
            }

            public DebugHostBase Process
            {
                get
                {
                    return process;
                }
            }

            /// <summary>
            /// The session and the thread cache are taken with Interlocked.Exchange, so a second
            /// call finds both null and sends only the destroy event for the main process.
            /// </summary>
            public void DetachSession(bool synchronous)
            {
                var oldSession = Interlocked.Exchange(ref this.session, null);
                if (oldSession != null)
                {
                    oldSession.Stopped -= this.OnSessionStopped;
                    oldSession.EndRequested -= this.OnConnectionStateChanged;
                }

                bool mainProcessDestroyed = false;
                var cache = Interlocked.Exchange(ref this.threadCache, null);
                if (cache != null)
                {
                    // Each tracked program group gets a destroy event and loses its engine link.
                    // If the main process is among them, the extra destroy event below is skipped.
                    var groups = cache.TakeAllGroups();
                    if (groups != null)
                    {
                        foreach (var p in groups)
                        {
                            SendEvent(new ProgramDestroyEvent(p, 0u), synchronous);
                            if (p == process)
                                mainProcessDestroyed = true;

                            p.AttachEngine(null);
                        }
                    }

                    cache.Unsubscribe();
                }

                if (!mainProcessDestroyed)
                    SendEvent(new ProgramDestroyEvent(process, 0u), synchronous);
            }

            private enum SessionState
            {
                Stopped = 0,
                Running = 1,
                Pausing = 2,
                Closed = 3,
            }
        }

    }
}
