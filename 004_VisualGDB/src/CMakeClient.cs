/*
 * Drives CMake's file-based API for a build directory: BeginQuery writes empty query files for the
 * code model, CMake files and cache, then runs a configuration on the calling thread or on a new
 * thread. Runs are serialized by an optional shared mutex and end early when a caller-supplied
 * wait handle or the client's own disposal event is signalled. While CMake runs, the private
 * QuerySession collects output lines, forwards them through OutputReceived and signals when the
 * process exits. Afterwards the newest index file in the reply directory is handed to the progress
 * reporter from the error sink, and failures inside a run go to the error sink rather than being
 * thrown.
 */
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public class CMakeClient2 : ClientBase, IDisposable
{
    readonly ToolLauncher _launcher;
    /// <summary>
    /// Optional; when null, runs are not serialized and the waiting step in DoConfigure is skipped.
    /// </summary>
    readonly Mutex _mutex;
    readonly ErrorSink _errorReporter;
    readonly bool _isClean;
    readonly ILogger _activeClientListener;

    public ErrorSink ErrorSink => _errorReporter;

    public event CMakeOutputHandler OutputReceived;
    public event EventHandler<StatusEventArgs> StatusChanged;
    public event EventHandler<ErrorEventArgs> ErrorOccurred;

    /// <summary>
    /// Signalled by Dispose and included in every wait, so disposing the client makes a pending or
    /// running configuration end with OperationCanceledException.
    /// </summary>
    readonly ManualResetEvent _disposedEvent = new ManualResetEvent(false);

    public CMakeClient2(ToolLauncher launcher, ErrorSink errorReporter, Mutex mutex, bool isClean, ILogger activeClientListener)
    {
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _mutex = mutex;
        _errorReporter = errorReporter;
        _isClean = isClean;
        _activeClientListener = activeClientListener;
    }

    /// <summary>
    /// These numbers are formatted into the API paths; for example, query version 1 with code model
    /// version 2 gives ".cmake/api/v1/query/codemodel-v2".
    /// </summary>
    public const int DefaultQueryVersion = 1;
    public const int DefaultQueryRevision = 2;
    public const int DefaultReplyVersion = 1;
    public const int DefaultReplyRevision = 2;

    const int CMakeQueryCodeModelVersion = 2;
    const int CMakeQueryCMakeFilesVersion = 1;
    const int CMakeQueryCacheVersion = 2;


    public void BeginQuery(EventWaitHandle cancellationToken, bool waitSynchronously, object userData)
    {
        // Disposes the session of a run still in progress, which makes it discard further output
        // and disposes its CMake session.
        _configurationInProgress?.Dispose();

        if (_disposed)
            throw new ObjectDisposedException("This CMake client instance has been disposed");

        // Each file is empty; its presence in the query directory is what asks CMake for that
        // reply kind on the next configure.
        _launcher.CreateFiles(new QueryRequest[]
        {
            new QueryRequest { Path = String.Format(".cmake/api/v{0}/query/codemodel-v{1}", DefaultQueryVersion, CMakeQueryCodeModelVersion), Contents = "" },
            new QueryRequest { Path = String.Format(".cmake/api/v{0}/query/cmakeFiles-v{1}", DefaultQueryVersion, CMakeQueryCMakeFilesVersion), Contents = "" },
            new QueryRequest { Path = String.Format(".cmake/api/v{0}/query/cache-v{1}", DefaultQueryVersion, CMakeQueryCacheVersion), Contents = "" },
        });

        if (waitSynchronously)
            DoConfigure(cancellationToken, userData);
        else
        {
            var thread = new Thread(() => DoConfigure(cancellationToken, userData));
            thread.Start();
        }
    }

    void DoConfigure(EventWaitHandle cancellationToken, object userData)
    {
        var mutex = _mutex;
        bool mutexHeld = false;

        try
        {
            // A quick 500 ms attempt, so the waiting message appears only when another run holds
            // the mutex longer.
            if (mutex != null && !mutex.WaitOne(500))
            {
                ReportMessage("Waiting for the previous configuration run to complete...", false);
                // WhereNotNullArray drops null handles, but the mutex is non-null here and stays
                // first, so index 0 always means the mutex was taken.
                if (WaitHandle.WaitAny(DataExtensions.WhereNotNullArray(new WaitHandle[] { mutex, _disposedEvent, cancellationToken })) != 0)
                    throw new OperationCanceledException();
            }
            // Reached only after the mutex was acquired or was null, so the finally block releases
            // it exactly when it is owned.
            mutexHeld = mutex != null;

            using (var session = new QuerySession(this, _launcher.CreateSession()))
            {
                // Stored so that a later BeginQuery can dispose this run's session.
                _configurationInProgress = session;
                ReportMessage($@"Running CMake", false, session.Session.Action);
                _activeClientListener?.Log(session.Session.Action.ToString(), Constants.CMakeCategory);
                // session.finished is never null and stays at index 0; any other index means
                // disposal or cancellation.
                if (WaitHandle.WaitAny(DataExtensions.WhereNotNullArray(new WaitHandle[] { session.finished, _disposedEvent, cancellationToken })) != 0)
                    throw new OperationCanceledException();

                // Blocks until the CMake session exits, so the reply files are complete before
                // OnConfigurationComplete reads them.
                session.Abort();
                OnConfigurationComplete(session, userData);
            }
        }
        catch (Exception ex)
        {
            _activeClientListener?.LogException(ex, "failed to query CMake code model", ProbeOptions.None);
            ErrorSink.ReportError(ex, null, false);
        }
        finally
        {
            _configurationInProgress = null;
            // The finally block also runs when the wait above threw, since that throw is inside
            // the try; the mutex is released only here, and only once it was taken.
            if (mutexHeld)
                mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// Exceptions from subscribers are swallowed so that a failing handler cannot abort the run or
    /// the session's notification callback.
    /// </summary>
    void ReportMessage(string message, bool isWarning, CommandLineAction action = null)
    {
        try
        {
            OutputReceived?.Invoke(message, isWarning, action);
        }
        catch
        {
        }
    }

    bool _disposed;
    QuerySession _configurationInProgress;

    public void Dispose()
    {
        _disposed = true;
        // Wakes every wait in DoConfigure that includes this event.
        _disposedEvent.Set();
        _launcher?.Dispose();
    }


    void OnConfigurationComplete(QuerySession session, object userData)
    {

        // A client disposed during the run skips reading replies and reports nothing.
        if (_disposed)
            return;

        try
        {
            using (IProgressReporter context = ErrorSink.ClearCache())
            {
                var replyDir = String.Format(".cmake/api/v{0}/reply", DefaultReplyVersion);
                var indexDir = _launcher.ReadReplyFile(replyDir);
                bool dirCreated = false;
                // With no stored reply location, the reporter's Title becomes the directory and is
                // recorded through the launcher; dirCreated later selects a bare file name.
                if (indexDir == null)
                {
                    indexDir = context.Title;
                    _launcher.CreateFile(replyDir, indexDir);
                    dirCreated = true;
                }

                string[] indexFiles = null;
                if (Directory.Exists(indexDir))
                    indexFiles = Directory.GetFiles(indexDir).Where(f => Path.GetFileName(f).StartsWith("index-", StringComparison.InvariantCultureIgnoreCase)).OrderByDescending(f => f).ToArray();
                if (DataExtensions.IsNullOrEmpty(indexFiles))
                {
                    // With no index file, a zero exit code gives a CMakeException carrying CMake's
                    // output, while a nonzero code gives a plain exception naming it.
                    if (session.ExitCode == 0)
                        throw new CMakeException(true, session.Output, session.Session.Action, null);
                    throw new Exception("CMake exited with code " + session.ExitCode);
                }
                // Example: a Title of "build" and a file "build/reply/index-a.json" yield the
                // relative path to the file from "build".
                var indexFile = dirCreated ? Path.GetFileName(indexFiles[0]) : NativePath.GetRelativePath2(context.Title, indexFiles[0], false);
                context.Report(indexFile, session.ExitCode, userData);
            }
        }
        catch (Exception ex)
        {
            // A missing directory is rewrapped so that the report also carries CMake's output and
            // action.
            if (ex is DirectoryNotFoundException dirNotFound)
                ex = new CMakeException(true, session.Output, session.Session.Action, dirNotFound.Message);
            ErrorSink.ReportError(ex, null, false);
        }
    }

    /// <summary>
    /// A client built with isClean set never reports itself available, even before disposal.
    /// </summary>
    public bool IsAvailable => !_disposed && !_isClean;

    private class QuerySession : IDisposable
    {
        public readonly CMakeSession Session;
        private CMakeClient2 _client;
        /// <summary>
        /// Set by Dispose so that output arriving afterwards is ignored.
        /// </summary>
        bool _discardUnwantedResults;
        int? _exitCode;
        public int? ExitCode
        {
            get => _exitCode;
            private set => _exitCode = value;
        }
        public readonly ManualResetEvent finished = new ManualResetEvent(false);
        readonly List<string> _rawOutputLines = new List<string>();

        public QuerySession(CMakeClient2 client, CMakeSession session)
        {
            _client = client;
            Session = session;
            session.NotificationReceived += OnOutputReceived;
            session.Start();
        }

        private void OnOutputReceived(CMakeSession sender, DebugNotification e)
        {
            switch (e)
            {
                case DebugNotification.OutputNotification arg:
                    {
                        if (_discardUnwantedResults)
                            break;

                        var line = arg.Text;

                        if (line != null)
                        {
                            lock (_rawOutputLines)
                                _rawOutputLines.Add(line);

                            // Lines whose Payload is SwitchState.Off are reported as warnings.
                            _client.ReportMessage(line, arg.Payload == SwitchState.Off);
                        }

                        break;
                    }
                case DebugNotification.ThreadExitNotification done:
                    {
                        // finished is set only here, so ExitCode has a value whenever the wait in
                        // DoConfigure returns index 0.
                        ExitCode = done.ExitCode;
                        finished.Set();
                        break;
                    }
            }
        }

        public void Dispose()
        {
            _discardUnwantedResults = true;
            if (Session != null)
                Session.NotificationReceived -= OnOutputReceived;
            Session?.Dispose();
            finished.Dispose();
        }

        public string[] Output
        {
            get
            {
                // Returns a copy taken under the lock, so callers never see the list change while
                // output is still arriving.
                lock (_rawOutputLines)
                    return _rawOutputLines.ToArray();
            }
        }

        public void Abort()
        {
            // A timeout of -1 waits without limit for the session to exit.
            Session.WaitForExit(-1);
            Session.Dispose();
        }
    }
}

/// <summary>
/// A closed set of results: either a process exit code or an error text, each in a sealed nested
/// subclass.
/// </summary>
public abstract class QueryOutcome
{
    public sealed class ExitCodeOutcome : QueryOutcome
    {
        public readonly int Code;
        public ExitCodeOutcome(int code) => Code = code;
    }

    public sealed class ErrorOutcome : QueryOutcome
    {
        public readonly string Text;
        public ErrorOutcome(string text) => Text = text;
    }
}
