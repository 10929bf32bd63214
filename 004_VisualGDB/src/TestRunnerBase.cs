/// <summary>
/// Base for test runners that binds itself to a debug session and runs a watchdog thread, started
/// from the constructor, until Dispose sets StopSignal. Each second the watchdog checks for a
/// stalled test and calls Tick. The first error from either check aborts the session host.
/// Subclasses keep LastActivity current, override Tick, and use BuildFailurePacket to package a
/// message with the current call stack. A frame filter, changed through a lock-free event, decides
/// what IsAccepted lets through.
/// </summary>
internal abstract class TestRunnerBase : System.IDisposable {
    /// <summary>
    /// The default value turns off the timeout check. The watchdog thread reads this field without
    /// any locking.
    /// </summary>
    protected System.DateTime LastActivity;
    /// <summary>
    /// Milliseconds since LastActivity; zero or a negative value turns off the timeout.
    /// </summary>
    private int timeout;
    protected readonly CallFrame[] Handlers;
    private System.Exception error;
    public TestRunnerBase.ErrorContext Context;
    protected readonly DebugLaunchContext Session;
    private TestContainer.FrameFilter filter;
    public abstract void ReportFailure(GdbSession2 session, ResponseSession.DebugThread thread, string message, int skipFrames, bool fatal);
    public abstract void Execute();
    public abstract VisualGDB.TestEngine.TestReportingProtocolReader.IBasicStream OpenStream();
    protected System.Threading.ManualResetEvent StopSignal = new System.Threading.ManualResetEvent(false);
    /// <summary>
    /// The watchdog loop waits one second before its first check, so a timeout can never fire
    /// sooner than that after construction.
    /// </summary>
    public TestRunnerBase(DebugLaunchContext session, int timeout, System.Collections.Generic.IEnumerable<CallFrame> handlers) {
        Session = session;
        if (session != null)
            session.TestRun = this;
        this.timeout = timeout;
        // Handlers are copied once here, so later changes to the source sequence have no effect.
        Handlers = System.Linq.Enumerable.ToArray(handlers);
        new System.Threading.Thread(new System.Threading.ThreadStart(this.WatchdogLoop)).Start();
    }
    public System.Exception Error {
        get {
            return this.error;
        }
        protected set {
            this.error = value;
        }
    }
    /// <summary>
    /// Only signals the watchdog to leave its loop at its next wait; the event itself stays open.
    /// </summary>
    public virtual void Dispose() {
        StopSignal.Set();
    }
    private VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket.TestObject.CallStack GetCallStack(GdbSession2 session, ResponseSession.DebugThread thread, int skipFrames) {
        GdbDebugger.StackFrame2[] frames = session.GetStackFramesForSelector(thread, false, false, -1, 0, default(CommandOptions2));
        if (frames == null) {
            throw new System.Exception("Failed to query stack frame list");
        }
        return FrameBuilder.BuildCallStack(frames, skipFrames, Session);
    }
    protected VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket BuildFailurePacket(GdbSession2 session, ResponseSession.DebugThread thread, string message, int skipFrames) {
        System.Collections.Generic.List<VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket.TestObject> objects = new System.Collections.Generic.List<VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket.TestObject>();
        // An empty message adds no summary. If the stack query also fails, the method returns
        // null, so callers must handle that.
        if (!string.IsNullOrEmpty(message)) {
            objects.Add(new VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket.TestObject.ErrorSummary(message));
        }
        try {
            objects.Add(this.GetCallStack(session, thread, skipFrames));
        } catch {
        }
        if (objects.Count > 0) {
            return new VisualGDB.TestEngine.TestReportingProtocolReader.TestFailedPacket(objects.ToArray());
        }
        return null;
    }
    public virtual void PollSession() {
        Session?.Sync(1000);
        Session?.Host?.Refresh();
    }
    protected bool IsAccepted(CallFrame frame) {
        // Without subscribers every frame is accepted. With several subscribers, only the last
        // invoked delegate's result counts.
        if (this.filter == null) {
            return true;
        }
        return this.filter(frame);
    }
    /// <summary>
    /// Takes effect at the watchdog's next wake, because the loop reads the timeout fresh on every
    /// pass.
    /// </summary>
    protected void SetTimeout(int value) {
        this.timeout = value;
    }
    protected virtual void Tick() {
    }
    private void WatchdogLoop() {
        while (!StopSignal.WaitOne(1000)) {
            try {
                System.DateTime lastActivity = LastActivity;
                int limit = this.timeout;
                if (limit > 0) {
                    if (lastActivity != default(System.DateTime)) {
                        // For example, with a limit of 5000 and the last activity 6 seconds ago,
                        // 6000 > 5000 makes the loop throw and record a timeout error.
                        if ((System.DateTime.Now - lastActivity).TotalMilliseconds > limit) {
                            throw new System.Exception("The current test timed out");
                        }
                    }
                }
                Tick();
            } catch (System.Exception ex) {
                // Only the first error aborts the host. Later errors replace Error but never abort
                // again.
                bool hadError = this.Error != null;
                this.Error = ex;
                if (!hadError) {
                    Session.Host?.Abort();
                }
            }
        }
    }
    public event TestContainer.FrameFilter FilterChanged {
        add {
            TestContainer.FrameFilter current = this.filter;
            TestContainer.FrameFilter previous;
            // Retries until no other thread has swapped the filter between the read and the
            // exchange, so concurrent subscriptions are never lost.
            do {
                previous = current;
                TestContainer.FrameFilter combined = (TestContainer.FrameFilter)System.Delegate.Combine(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.filter, combined, previous);
            } while (current != previous);
        }
        remove {
            TestContainer.FrameFilter current = this.filter;
            TestContainer.FrameFilter previous;
            do {
                previous = current;
                TestContainer.FrameFilter combined = (TestContainer.FrameFilter)System.Delegate.Remove(previous, value);
                current = System.Threading.Interlocked.CompareExchange(ref this.filter, combined, previous);
            } while (current != previous);
        }
    }
    public struct ErrorContext {
        public int Code;
        public string Message;
    }
}
