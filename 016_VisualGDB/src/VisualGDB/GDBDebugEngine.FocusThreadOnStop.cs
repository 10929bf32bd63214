using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
    public partial class GDBDebugEngine
    {
        /// <summary>
        /// Connects one GDB session to the IDE: turns stop reasons into IDE events and works
        /// through the Running/Pausing/Stopped states so a stop requested during startup is carried
        /// out once startup ends.
        /// </summary>
        private class DebugSessionHost
        {
            readonly GDBDebugEngine engine;
            DebugSession2 session;
            ThreadTracker threadCache;
            object sync;
            SessionState state;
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

            private bool SendEvent(ProgramScopedEvent n, bool synchronous = false)
            {
                return this.engine.SendDebugEvent(n, synchronous);
            }

            public void AttachSession(DebugSession2 session)
            {
                this.session = session;
                session.l1_2(this.OnSessionStopped);
                session.r2_2(this.OnConnectionStateChanged);
                session.s_2(this.OnBreakpointsModified);
                this.threadCache = new ThreadTracker(engine, session, process);
            }

            private void OnSessionStopped(object sender, e94 e)
            {
                Diagnostics2.Log.Info("GDB stop event received");
                oy5 r = e.b;

                // This stop reason ends the session instead of pausing at a location.
                if (r is oy5.a)
                {
                    this.RequestStop(false);
                    return;
                }

                // Any stop other than oy5.g shows the target ran, so the "no breakpoint hit"
                // dialog is suppressed from here on.
                if (!(r is oy5.g))
                    engine.suppressFailureDialog = true;

                var cache = this.threadCache;
                if (cache == null)
                {
                    Diagnostics2.Log.Info("ERROR: No thread cache");
                    return;
                }

                var thread = cache.GetOrCreateThread(r.b, true);
                if (thread == null)
                {
                    Diagnostics2.Log.Info("Failed to lookup thread object for ID = " + r.b);
                    return;
                }

                // The order matters: breakpoint hits first, then exceptions, step completion, the
                // entry point, a pending auto-resume, and finally a plain break.
                oy5.d hr = r as oy5.d;
                if (hr != null)
                {
                    var wrapper = hr.a as PendingBreakpoint;
                    if (wrapper != null)
                    {
                        Diagnostics2.Log.Info("Sending a breakpoint hit event for " + ((object)wrapper.Target)?.ToString());
                        var notification = new BreakpointEvent(thread);
                        notification.boundBreakpoints = wrapper.FindBreakpoints(hr.d);
                        SendEvent(notification, false);
                        return;
                    }
                }

                oy5.d hr2 = r as oy5.d;

                if (hr2 != null)
                {
                    var t51 = hr2.a as t51;
                    if (t51 != null)
                    {
                        var notification = new BreakpointEvent(thread);
                        notification.boundBreakpoints = new IDebugBoundBreakpoint2[] { t51 };
                        SendEvent(notification, false);
                        return;
                    }
                }

                oy5.c er = r as oy5.c;
                if (er != null && er.c != null)
                {
                    SendEvent(new ExceptionEvent(thread) { b = er.c }, false);
                    return;
                }

                if (r is oy5.e)
                {
                    SendEvent(new StepCompleteEvent(thread), false);
                    return;
                }

                if (r is oy5.g)
                {
                    SendEvent(new EntryPointEvent(thread), false);
                    return;
                }

                // The flag is cleared before resuming so the auto-resume happens only once. It
                // runs on a new thread to avoid calling back into the session from inside its own
                // event.
                if (((w15)process)?.c?.a ?? false)
                {
                    ((w15)process).c.a = false;
                    new Thread(delegate() { ResumeSessionFromSender(sender, thread); }).Start();
                    return;
                }

                SendEvent(new BreakEvent(thread), false);
            }

            private void ResumeSessionFromSender(object sender, DebugContext thread)
            {
                try
                {
                    var session = sender as DebugSession2;
                    if (session != null)
                        session.d_2();
                    else
                        throw new Exception("Debug session event sender is not a debug session");
                }
                catch (Exception ex)
                {
                    SendEvent(new ExceptionEvent(thread) { b = ex.ToString() }, false);
                }
            }

            public void RequestStop(bool async = false)
            {
                // Only asynchronous requests set StopRequested, and that flag stops the failure
                // dialog from appearing.
                if (async)
                    StopRequested = true;

                bool stopNow = false;

                lock (sync)
                {
                    // While still Running (during startup), the request is only recorded as
                    // Pausing; NotifyResumed carries it out later.
                    if (state == SessionState.Running)
                        state = SessionState.Pausing;
                    else if (state == SessionState.Stopped)
                        stopNow = true;
                }

                if (stopNow)
                    engine.StopAndDetachFromProcess(false, StopKind.Normal, false);
            }

            public void NotifyResumed()
            {
                bool stopPending = false;

                // Moves to Stopped when startup ends. A Pausing state means a stop arrived during
                // startup and is carried out now.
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

            private void OnConnectionStateChanged(object sender, mh e)
            {
                this.RequestStop(e.a);
            }

            private void OnBreakpointsModified(object sender, hl args)
            {
                List<ImmediateEvent> notifications = new List<ImmediateEvent>();
                foreach (hl.c item in MeldeTia.Tools.DataExtensions.EnsureNotNull<hl.c>(args.a))
                {
                    var bp = item.a.e_2() as PendingBreakpoint;

                    if (bp != null)
                        bp.CollectItems(notifications);
                }

                // When args.g is set, args.h is called only if EnqueueEvent returns true.
                if (args.g != null)
                {
                    if (this.engine.EnqueueEvent(delegate(GDBDebugEngine e) { args.g.Invoke(); }, notifications.ToArray()))
                        args.h();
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

            public void DetachSession(bool synchronous)
            {
                // Exchanging the field means the handlers are removed at most once, even with
                // concurrent detaches.
                var oldSession = Interlocked.Exchange(ref this.session, null);
                if (oldSession != null)
                {
                    oldSession.n_2(this.OnSessionStopped);
                    oldSession.o1_2(this.OnConnectionStateChanged);
                }

                bool mainProcessDestroyed = false;
                var cache = Interlocked.Exchange(ref this.threadCache, null);
                if (cache != null)
                {
                    var groups = cache.TakeAllGroups();
                    if (groups != null)
                    {
                        foreach (var p in groups)
                        {
                            // A ProgramDestroyEvent is sent and ownership released for every group
                            // the cache held. The main process gets one below even if the cache
                            // did not contain it.
                            SendEvent(new ProgramDestroyEvent(p, 0u), synchronous);
                            if (p == process)
                                mainProcessDestroyed = true;

                            p.d(null);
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
