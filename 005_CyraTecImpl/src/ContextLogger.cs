/*
 * Sends log entries to ClangIntelliSenseService.ActiveStatus, which turns each entry into lines,
 * and copies those lines to the StreamWriter given at construction while holding a lock on that
 * writer. CreateContext hands out scoped contexts that tag every entry with a component, log
 * entering and exiting a named context, and can report the elapsed time when disposed. Write
 * errors and most formatting errors are swallowed. Nothing is written to the file when
 * ActiveStatus is null.
 */
using System;
using System.IO;

internal class ContextLogger
{
    /// <summary>
    /// The duration ts and exception ex travel with the entry, and each line returned is written
    /// with ToString(true, true). The entry is dropped when there is no active status or no writer.
    /// </summary>
    public void Log(EntryType et, Component cp, string s, Exception ex = null, TimeSpan? ts = null)
    {
        var le = ClangIntelliSenseService.ActiveStatus?.LogLineFromArbitraryThread(et, cp, s, DateTime.Now, ts, ex);
        if (mLogger != null && le != null)
        {
            var logger = mLogger;
            // The lock serializes writes from different threads, and errors from the writer are
            // ignored.
            lock (logger)
            {
                try
                {
                    foreach (var l in le)
                        mLogger.WriteLine(l.ToString(true, true));
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Works like Log but takes a timestamp from the caller and passes no duration or exception.
    /// </summary>
    public void LogAt(EntryType et, Component cp, string s, DateTime dt)
    {
        var le = ClangIntelliSenseService.ActiveStatus?.LogLineFromArbitraryThread(et, cp, s, dt, null, null);
        if (mLogger != null && le != null)
        {
            var logger = mLogger;
            lock (logger)
            {
                try
                {
                    foreach (var l in le)
                        mLogger.WriteLine(l.ToString(true, true));
                }
                catch
                {
                }
            }
        }
    }

    public ContextLogger(StreamWriter file)
    {
        this.mLogger = file;
    }

    public ILogContext CreateContext(Component cp, string context = null, bool trackTime = false)
    {
        return new ScopedContext(cp, this, context, trackTime);
    }

    public interface ILogContext : IDisposable
    {
        bool IsEnabled { get; }
        void Info2(string s);
        void InfoFormat(string s, params object[] args);
        void ReportException(Exception exc, string s = null);
        void Warn(string s, params object[] args);
        IDisposable TimeOperation(string name, params object[] args);
    }

    static NullContext mDummy = new NullContext();
    /// <summary>
    /// Context whose methods do nothing. TimeOperation returns null, which a using statement
    /// accepts.
    /// </summary>
    class NullContext : ILogContext
    {
        public bool IsEnabled => true;

        public void Info2(string s)
        { }
        public void InfoFormat(string s, params object[] args)
        { }
        public void Dispose()
        { }
        public void ReportException(Exception exc, string s = null)
        { }
        public void Warn(string s, params object[] args)
        { }

        public IDisposable TimeOperation(string name, params object[] args)
        {
            return null;
        }
    }


    /// <summary>
    /// Context bound to one component. mStarted is set only when time tracking is on; otherwise it
    /// stays DateTime.MinValue and Dispose logs no duration.
    /// </summary>
    class ScopedContext : ILogContext
    {
        private ContextLogger mLogger;
        private Component mComponent;
        private string mContext;
        private DateTime mStarted;
        public ScopedContext(Component cp, ContextLogger l, string context, bool trackTime)
        {
            this.mComponent = cp;
            this.mLogger = l;
            this.mContext = context;

            if (trackTime)
                this.mStarted = DateTime.Now;

            // Only named contexts log entering and exiting.
            if (context != null)
                mLogger.Log(EntryType.Lifecycle, mComponent, "Entering context: " + context);
        }

        public bool IsEnabled => false;

        public void Info2(string s)
        {
            try
            {
                mLogger.Log(EntryType.Info, mComponent, s);
            }
            catch { }
        }

        public void InfoFormat(string s, params object[] args)
        {
            Log(EntryType.Info, s, args);
        }

        /// <summary>
        /// Null arguments are replaced by "(null)" in the caller's array before formatting. If the
        /// format string does not fit the arguments, the raw string is logged with the
        /// FormatException, followed by each argument on its own line; other failures are dropped.
        /// </summary>
        private void Log(EntryType e, string s, object[] args, TimeSpan? ts = null)
        {
            try
            {
                if (args != null)
                    for (int i = 0; i < args.Length; i++)
                        if (args[i] == null)
                            args[i] = "(null)";

                mLogger.Log(e, mComponent, string.Format(s, args), null, ts);
            }
            catch (FormatException ex)
            {
                try
                {
                    mLogger.Log(e, mComponent, s, ex, ts);
                    if (args != null)
                        foreach (var x in args)
                            if (x != null)
                                mLogger.Log(e, mComponent, "arg: " + x.ToString());
                }
                catch
                {
                }
            }
            catch { }
        }

        public void Dispose()
        {
            try
            {
                TimeSpan? ts = null;
                if (mStarted != DateTime.MinValue)
                    ts = DateTime.Now - mStarted;

                if (mContext != null)
                    mLogger.Log(EntryType.Lifecycle, mComponent, "Exiting context: " + this.mContext, null, ts);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null exceptions and cancellations are not logged. The message is followed by s, or by a
        /// trailing space when s is null.
        /// </summary>
        public void ReportException(Exception exc, string s = null)
        {
            if (exc == null || exc is OperationCanceledException)
                return;
            mLogger.Log(EntryType.Exception, mComponent, exc.Message + " " + s, exc);
        }

        public void Warn(string s, params object[] args)
        {
            Log(EntryType.Warning, s, args);
        }

        /// <summary>
        /// Logs a start entry when created and a completion entry with the elapsed time when
        /// disposed. While alive it holds a parse tracker from the active status, if there is one,
        /// and disposes it after the completion entry.
        /// </summary>
        class TimedOperation : IDisposable
        {
            private ScopedContext mParent;
            private string mName;
            private object[] mArgs;
            private DateTime mStarted;
            private IDisposable mSubTrace;

            public TimedOperation(ScopedContext parent, string name, params object[] args)
            {
                this.mSubTrace = ClangIntelliSenseService.ActiveStatus?.CreateParseTracker();

                this.mParent = parent;
                this.mName = name;
                this.mArgs = args;
                this.mParent.Log(EntryType.TimeTracking, "Starting operation: " + name, args);
                // The start time is taken after the start entry is written, so the time spent
                // writing it is not counted.
                mStarted = DateTime.Now;
            }

            public void Dispose()
            {
                mParent.Log(EntryType.TimeTracking, "Operation completed: " + mName, mArgs, DateTime.Now - mStarted);
                mSubTrace?.Dispose();
                mSubTrace = null;
            }
        }

        public IDisposable TimeOperation(string name, params object[] args)
        {
            return new TimedOperation(this, name, args);
        }
    }

    public enum Component { Unknown, ProjectLifetimeTracker, CppFileServiceHook, ProjectBackend, CppEngine, RemotingEngine, CodeDatabase, CppParser, CodeCompletion, FileOperations, Preprocessor, Formatting, SmartTags, CodeGeneration, CodeMap, External, HeaderDiscovery, CodeJumps }
    public enum EntryType { Exception, Error, Warning, Info, Lifecycle, TimeTracking }

    /// <summary>
    /// Shared by every context from this logger and also used as the lock object.
    /// </summary>
    private readonly StreamWriter mLogger;
}
