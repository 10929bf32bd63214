/*
 * Tracks build and configuration output as advanced build logs and reports, through the
 * SummaryChanged event, which log currently stands for each log category. Project builds and build
 * requests share one BuildSession that BeginProjectBuild or StartBuild create on demand.
 * FinishSession detaches that session, and a background thread waits briefly for its request sinks
 * before completion is marshalled back to the GUI thread. Configuration runs get their own log
 * from BeginConfigure, and a ConfigureOperation completes that log when it is disposed. Both
 * UpdateStatus overloads change the per-category slots under a lock and raise the event through
 * InvokeDelayed, so handlers run on the thread that constructed the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using ZalmeZa.Building;
using System.IO;
using ZalmeZa.Commands;
using ZalmeZa.Parsing.BuildLog;
using Dravidor.GUI.Portable;
using VisualGDB.Backend.AdvancedBuildLogs;
using System.Threading;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;
using ZalmeZa.Parsing;

public class BuildLogManager
{
    readonly UiDispatcher _ThreadInvoker;
    /// <summary>
    /// Id of the constructing thread; InvokeDelayed treats it as the GUI thread, so the manager
    /// must be created on that thread.
    /// </summary>
    readonly int _GUIThreadId;

    /// <summary>
    /// Shared session for the current build; created lazily, guarded by _Lock and detached
    /// atomically by FinishSession.
    /// </summary>
    BuildSession _CurrentLog;

    /// <summary>
    /// Set by ResetSession and cleared by FinishSession; while it is true, CompleteConfiguration
    /// completes the log without publishing a status.
    /// </summary>
    bool _IsComplete;

    readonly object _Lock = new object();

    /// <summary>
    /// Passed to every SummaryChanged event; ClearAll replaces it with a fresh instance.
    /// </summary>
    AdvancedBuildRepairController.Cache _ErrorCache = new AdvancedBuildRepairController.Cache();

    /// <summary>
    /// One slot per log category, indexed by the integer value of BuildLogCategory, holding the log
    /// that currently represents that category; locked on the array itself.
    /// </summary>
    readonly IAdvancedBuildLog[] _StatusLogs = new IAdvancedBuildLog[2];

    public class SummaryChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Unknown whenever a log has just taken over its category slot or slots were cleared;
        /// otherwise the completion status passed to UpdateStatus.
        /// </summary>
        public readonly EffectiveBuildStepStatus Result;
        /// <summary>
        /// Snapshot of the non-null category slots, taken when the event is raised.
        /// </summary>
        public readonly IAdvancedBuildLog[] CategoryResults;
        public readonly BuildLogCategory? Category;
        public readonly IAdvancedBuildLog Changed;
        public AdvancedBuildRepairController.Cache RepairCache;
        /// <summary>
        /// The log the summary is about (the one that changed); null when slots were cleared.
        /// </summary>
        public IAdvancedBuildLog PrimaryLog => Changed;
        public SummaryChangedEventArgs(EffectiveBuildStepStatus result, IAdvancedBuildLog[] categoryResults, BuildLogCategory? category, IAdvancedBuildLog changed, AdvancedBuildRepairController.Cache repairCache)
        {
            Result = result;
            CategoryResults = categoryResults;
            Category = category;
            Changed = changed;
            RepairCache = repairCache;
        }
    }
    public event EventHandler<SummaryChangedEventArgs> SummaryChanged;

    public BuildLogManager()
    {
        _ThreadInvoker = new PortableCrossThreadInvoker();
        _GUIThreadId = Thread.CurrentThread.ManagedThreadId;
    }

    /// <summary>
    /// Drops the current session without completing it and clears only the Build slot.
    /// </summary>
    public void ResetSession()
    {
        lock (_Lock)
            _CurrentLog = null;
        UpdateStatus(BuildLogCategory.Build);
        _IsComplete = true;
    }

    /// <summary>
    /// Marshals completion to the GUI thread, because completion may open dialogs; the log is
    /// completed before its status is published.
    /// </summary>
    void CompleteLog(EffectiveBuildStepStatus status, AdvancedBuildLog log, IBuildCompletionDetails details)
    {
        InvokeDelayed(() =>
        {
            log.Complete(status, details);
            UpdateStatus(log, status, false);
        });
    }

    public void BeginProjectBuild(string path, SimpleBuildOperationType operation)
    {
        lock (_Lock)
        {
            // The first call of a build creates the session with a Build tag; later calls reuse it
            // until FinishSession detaches it.
            if (_CurrentLog == null)
                _CurrentLog = CreateLog(operation, false, new BuildRequestTag(BuildLogKind.Build));
            var session = _CurrentLog;
            if (session == null)
                return;
            session.RegisterProject(path, operation);
        }
    }

    public void EndProjectBuild(string path, bool success)
    {
        lock (_Lock)
        {
            // A project that ends after the session was detached or reset is ignored.
            var session = _CurrentLog;
            if (session == null)
                return;
            session.ProjectBuilt(path, success);
        }
    }

    public void FinishSession(BuildOutcome outcome, IBuildCompletionDetails details)
    {
        BuildSession session;
        _IsComplete = false;
        lock (_Lock)
            session = Interlocked.Exchange(ref _CurrentLog, null);

        // The condition is true when there is no session, when its log is null (null != false), or
        // when the summary is empty; in all three cases the Build slot is just cleared and nothing
        // is completed.
        if (session == null || session.log?.Summary.IsEmpty != false)
        {
            UpdateStatus(BuildLogCategory.Build);
            return;
        }

        session.MarkFinished();
        // With a null status this only publishes the log if it is not yet in its slot (then as
        // Unknown); the final status follows from CompleteLog.
        UpdateStatus(session.log, null, true);
        // Finish blocks for up to 500 ms waiting on sinks, so it runs off the calling thread.
        new Thread(() => session.Finish(outcome, details)).Start();
    }

    public IBuildLogRequest StartBuild(BuildLogContext context)
    {
        // Requests with the default request type get no log and no sink.
        if (context.RequestType == default(AdvancedBuildLogSinkRequestType))
            return null;

        BuildSession session;
        lock (_Lock)
        {
            if (_CurrentLog == null)
                _CurrentLog = CreateLog(ConvertOperationType(context.RequestType), true, new BuildRequestTag(BuildLogKind.Request) { Request = context });
            session = _CurrentLog;
        }

        var request = new ProjectBuildContext(context, session.log, session.FindProject(context.ProjectFile));
        // Read requests get a link to the memory explorer in the session log's post-build links.
        if ((context.Options & ChannelOptions2.Read) != 0)
            session.log.ObservableStatus.AddPostBuildLink(CreateGotoMemoryExplorerLink());

        // The sink is registered so that BuildSession.Finish can wait on its DoneEvent.
        lock (_Lock)
            session.sinks.Add(request);
        return request;
    }

    private PostBuildLink CreateGotoMemoryExplorerLink()
    {
        return new PostBuildLink(
            "MemoryExplorer",
            "Go to Embedded Memory Explorer",
            PostBuildLinkIcon.Chip,
            () => AppHost.ActionRunner.ActiveSession?.OpenToolWindow(ToolWindowKind.MemoryExplorer),
            PostBuildPlaceholders.MemoryExplorer);
    }

    BuildSession CreateLog(SimpleBuildOperationType buildType, bool isRequest, BuildRequestTag tag)
    {
        var ob = new ObservableBuildStatus(buildType, isRequest, "VisualGDB");
        var log = new AdvancedBuildLog(_ThreadInvoker, ob, BuildLogCategory.Build, Diagnostics2.Log, false) { Tag = tag };
        return new BuildSession(this, log);
    }

    /// <summary>
    /// Any request type other than Build, Clean or Rebuild is logged as a Configure operation.
    /// </summary>
    SimpleBuildOperationType ConvertOperationType(AdvancedBuildLogSinkRequestType operation)
    {
        switch (operation)
        {
            case AdvancedBuildLogSinkRequestType.Build:
                return SimpleBuildOperationType.Build;
            case AdvancedBuildLogSinkRequestType.Clean:
                return SimpleBuildOperationType.Clean;
            case AdvancedBuildLogSinkRequestType.Rebuild:
                return SimpleBuildOperationType.Rebuild;
            default:
                return SimpleBuildOperationType.Configure;
        }
    }

    /// <summary>
    /// On the GUI thread the handler runs synchronously; from any other thread it is queued at
    /// Normal priority. Exceptions are logged in both cases and never reach the caller.
    /// </summary>
    void InvokeDelayed(Action handler)
    {
        if (Thread.CurrentThread.ManagedThreadId == _GUIThreadId)
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to execute delayed handler");
            }
        }
        else
        {
            _ThreadInvoker.InvokeAsync(() =>
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Diagnostics2.Log.Error(ex, "failed to invoke delayed handler");
                }
            }, DispatchPriority.Normal);
        }
    }

    public IAdvancedBuildLog[] CategoryResults
    {
        get
        {
            // Copies the non-null slots under the lock, so callers get an array that later updates
            // do not change.
            lock (_StatusLogs)
                return _StatusLogs.WhereNotNullArray();
        }
    }

    /// <summary>
    /// Publishes a log for its summary's category. If the slot holds another log, this log takes it
    /// over and the reported result is Unknown, even when a status was given. If the slot already
    /// holds it, a null status returns without an event and a non-null status is reported as given.
    /// </summary>
    void UpdateStatus(IAdvancedBuildLog log, EffectiveBuildStepStatus? status = null, bool combineUpdates = false)
    {
        var summary = log.Summary;

        int category = (int)summary.Category;
        var result = status.GetValueOrDefault();

        lock (_StatusLogs)
        {
            if (_StatusLogs[category] != log)
                result = EffectiveBuildStepStatus.Unknown;
            else if (!status.HasValue)
                return;

            _StatusLogs[category] = log;
        }
        // CategoryResults and _ErrorCache are read when the queued handler runs, not when the
        // update was requested.
        InvokeDelayed(() => { SummaryChanged?.Invoke(this, new SummaryChangedEventArgs(result, CategoryResults, log.Summary.Category, log, _ErrorCache)); });
    }

    /// <summary>
    /// Clears the slot of the given category, or every slot when category is null, and reports
    /// Unknown with no changed log.
    /// </summary>
    void UpdateStatus(BuildLogCategory? category)
    {
        lock (_StatusLogs)
        {
            for (int c = 0; c < _StatusLogs.Length; c++)
                if (category == null || c == (int)category.Value)
                    _StatusLogs[c] = null;
        }

        InvokeDelayed(() => { SummaryChanged?.Invoke(this, new SummaryChangedEventArgs(EffectiveBuildStepStatus.Unknown, CategoryResults, category, null, _ErrorCache)); });
    }

    void CompleteConfiguration(AdvancedBuildLog log, bool succeeded)
    {
        // Completes the log even when no status is published.
        EffectiveBuildStepStatus status = succeeded ? EffectiveBuildStepStatus.Succeeded : EffectiveBuildStepStatus.Failed;
        log.Complete(status, null);
        if (!_IsComplete)
            UpdateStatus(log, status, true);
    }

    internal BuildEnvironment2 BeginConfigure(BuildLogContext context, ILineSink sink)
    {
        var status = new ObservableBuildStatus(SimpleBuildOperationType.Configure, false, "VisualGDB");

        if ((context.Options & ChannelOptions2.Read) != 0)
            status.AddPostBuildLink(CreateGotoMemoryExplorerLink());

        // Write requests create a log that closes automatically.
        bool autoClose = (context.Options & ChannelOptions2.Write) != 0;
        var log = new AdvancedBuildLog(_ThreadInvoker, status, BuildLogCategory.Configuration, Diagnostics2.Log, autoClose) { Tag = new BuildRequestTag(BuildLogKind.Configuration) { Request = context } };

        // Publishes the new configuration log at once; because it is not yet in its slot, it is
        // reported as Unknown.
        UpdateStatus(log, null, false);

        return new ConfigureOperation(this, context, sink, log);
    }

    public void ClearAll()
    {
        UpdateStatus(default(BuildLogCategory?));
        // The clear event is raised before the cache is replaced; when that event is queued, its
        // handler reads the new cache.
        _ErrorCache = new AdvancedBuildRepairController.Cache();
    }

    class BuildSession
    {
        readonly BuildLogManager _Controller;
        public readonly AdvancedBuildLog log;

        public readonly List<ProjectBuildContext> sinks = new List<ProjectBuildContext>();

        /// <summary>
        /// Keyed by full project path, case-insensitively.
        /// </summary>
        Dictionary<string, ObservableProjectStatus> _VirtualProjects = new Dictionary<string, ObservableProjectStatus>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Keyed by file name without extension, so a request that names only the project can still
        /// find it.
        /// </summary>
        Dictionary<string, ObservableProjectStatus> _VirtualProjectsFromFiles = new Dictionary<string, ObservableProjectStatus>(StringComparer.InvariantCultureIgnoreCase);

        public BuildSession(BuildLogManager controller, AdvancedBuildLog statusLog)
        {
            log = statusLog;
            _Controller = controller;
            log.FirstLineAdded += new EventHandler(_StatusLog_FirstLineAdded);
        }

        /// <summary>
        /// Publishes the session log once it receives its first line; it then takes its category
        /// slot as Unknown if it is not already there.
        /// </summary>
        void _StatusLog_FirstLineAdded(object sender, EventArgs e)
        {
            _Controller.UpdateStatus(log, null, true);
        }

        public void Finish(BuildOutcome outcome, IBuildCompletionDetails details)
        {
            var statusLog = log;
            try
            {
                DateTime start = DateTime.Now;
                // All build-operation sinks share one 500 ms budget; for example, if the first
                // takes 300 ms, the second may wait 200 ms and any later ones only check the event
                // with a zero timeout.
                foreach (var pl in sinks)
                    if (pl.IsBuildOperation)
                        pl.DoneEvent.WaitOne(Math.Max(0, 500 - (int)(DateTime.Now - start).TotalMilliseconds));
            }
            catch (Exception ex)
            {
                // A failed wait is logged and does not stop the log from being completed.
                Diagnostics2.Log.Error(ex, "failed to process solution build results");
            }
            //We cannot call it from the background thread because the autorepairer may open dialogs
            _Controller.CompleteLog(outcome == BuildOutcome.Succeeded ? EffectiveBuildStepStatus.Succeeded : EffectiveBuildStepStatus.Failed, statusLog, details);
        }

        internal void RegisterProject(string filePath, SimpleBuildOperationType operation)
        {
            // The same project status object is stored under both keys; registering a path again
            // replaces both entries.
            _VirtualProjects[filePath] = _VirtualProjectsFromFiles[Path.GetFileNameWithoutExtension(filePath)] = log.ObservableStatus.OnProjectBuildStarting(operation, filePath);
        }

        public ObservableProjectStatus FindProject(string path)
        {
            // Tries the exact path first, then the bare name; for example a project registered as
            // C:\src\App.vcxproj is found by either that path or "App". A null path is looked up
            // as an empty string.
            return _VirtualProjects.GetOrDefault(path ?? "") ?? _VirtualProjectsFromFiles.GetOrDefault(path ?? "");
        }

        public void ProjectBuilt(string path, bool success)
        {
            // Looks up only the full-path dictionary; unknown paths are ignored.
            _VirtualProjects.GetOrDefault(path)?.OnProjectBuilt(success);
        }

        public bool IsFinished { get; private set; }

        public void MarkFinished()
        {
            IsFinished = true;
        }
    }

    class BuildRequestTag
    {
        public BuildLogContext Request;
        public BuildLogKind Kind;
        public DateTime Started = DateTime.Now;

        public BuildRequestTag(BuildLogKind kind)
        {
            Kind = kind;
        }

        /// <summary>
        /// Kind plus start time, as a readable label for the log tag.
        /// </summary>
        public override string ToString()
        {
            return $"{Kind} {Started}";
        }
    }

    class ProjectBuildContext : IBuildLogRequest, IBuildEvents, IDisposable, IVirtualProjectLogSink
    {
        public readonly BuildLogContext Request;
        IBuildLogBackend _Backend;
        ObservableProjectStatus _Project;
        readonly string _DisplayName;
        public bool? succeeded;

        public string DisplayName => _DisplayName;

        public override string ToString()
        {
            return DisplayName;
        }

        /// <summary>
        /// Only Build, Clean and Rebuild requests are waited for in BuildSession.Finish.
        /// </summary>
        public bool IsBuildOperation
        {
            get
            {
                var type = Request.RequestType;
                return type == AdvancedBuildLogSinkRequestType.Build || type == AdvancedBuildLogSinkRequestType.Clean || type == AdvancedBuildLogSinkRequestType.Rebuild;
            }
        }

        public string Status { get; private set; }

        /// <summary>
        /// Signalled by either Dispose or OnBuildCompleted; BuildSession.Finish waits on it.
        /// </summary>
        public ManualResetEvent DoneEvent = new ManualResetEvent(false);
        readonly DateTime _StartTime = DateTime.Now;

        public ProjectBuildContext(BuildLogContext request, IBuildLogBackend backend, ObservableProjectStatus project)
        {
            Request = request;
            _Backend = backend;
            _Project = project;
            if (project != null)
                project.OnBuildStarted();
            Status = "still building...";
            // Falls back to the request directory when no project file is given.
            _DisplayName = PathUtil2.Canonicalize(Request.ProjectFile ?? Request.Directory);
        }

        public ILifetimeHandle CreateBuildScope(LinkerCommand command)
        {
            return _Backend.CreateBuildScope(command);
        }

        public IPendingMessage CreatePendingMessage(ILifetimeHandle scope)
        {
            return _Backend.CreatePendingMessage(scope, this);
        }

        public void Dispose()
        {
            DoneEvent.Set();
        }

        public void StoreLogLine(LogLine msg)
        {
            // The line count grows once per message, even when its text is split below.
            _Project?.IncreaseLineCount();
            if (msg.Data.Text != null && msg.Data.Text.Contains("\n"))
            {
                // Each line is stored separately with trailing whitespace trimmed, so "a\r\nb"
                // becomes "a" and "b" with the same brush, source and scope.
                foreach (var line in msg.Data.Text.Split('\n'))
                    _Backend.AppendLine(new LogLineData(line.TrimEnd(), msg.Data.Brush, msg.Data.Source), this, msg.PendingMessage, msg.Scope, msg.Origin);
            }
            else
                _Backend.AppendLine(msg.Data, this, msg.PendingMessage, msg.Scope, msg.Origin);
        }

        public void OnBuildCompleted(VirtualProjectBuildType type, bool success)
        {
            succeeded = success;
            DoneEvent.Set();
            // The operation type is lowercased into the summary text, for example "build" for a
            // Build completion.
            Status = _Backend.MessageCounts.FormatSummary(type.ToString().ToLower(), _StartTime, success);
        }
    }

    /// <summary>
    /// Feeds configuration output through a BuildLogParser into its own log and project entry;
    /// Complete marks success, and Dispose finishes the log, so disposing without Complete reports
    /// failure.
    /// </summary>
    class ConfigureOperation : BuildEnvironment2, IDisposable
    {
        BuildLogManager _Controller;
        readonly AdvancedBuildLog _BuildLog;
        readonly ObservableProjectStatus _Project;
        readonly BuildLogParser _Parser;
        readonly ProjectBuildContext _Context;

        bool _Succeeded;
        bool _IsDisposed;

        public ActionRunnerBase Output => _Parser;

        public ConfigureOperation(BuildLogManager controller, BuildLogContext context, ILineSink sink, AdvancedBuildLog buildLog)
        {
            _Controller = controller;
            _BuildLog = buildLog;

            _Project = buildLog.ObservableStatus.OnProjectBuildStarting(SimpleBuildOperationType.Configure, context.ProjectFile ?? context.Directory);
            _Context = new ProjectBuildContext(context, buildLog, _Project);
            _Parser = new BuildLogParser(new BuildLogSinks.CallbackBuildLogSink(sink), context, null, _Context);
        }

        public void WriteLine(string line, bool isError, CommandLineAction action)
        {
            // Output lines tied to an action are parsed as action lines; all others are parsed as
            // plain stdout or stderr.
            if (action != null)
                _Parser.ProcessActionLine(line, action);
            else
                _Parser.ProcessLine(line, isError ? OutputLineType.StdErr : OutputLineType.StdOut, null);
        }

        public void Complete()
        {
            _Succeeded = true;
        }

        public void Dispose()
        {
            // Repeated disposal is ignored, so the log is completed only once.
            if (_IsDisposed)
                return;
            _IsDisposed = true;

            _Parser.Dispose();
            // The parser is disposed first; then completion is marshalled to the GUI thread.
            _Controller.InvokeDelayed(OnCompleted);
        }

        public void ReportStatus(string status)
        {
            _Parser?.ReportStatus(status);
        }

        public IOutputScope BeginScope(CommandLineAction action, string title = null)
        {
            var scope = _Context.CreateBuildScope(new LinkerCommand { Action = action });
            // No scope object is returned when the backend creates no scope.
            if (scope == null)
                return null;
            _Parser.BeginAction(title, action, scope);
            return new ConfigureScope(this, scope);
        }

        public void ReportException(Exception ex, string title, bool createMessage, ILifetimeHandle scope)
        {
            // The exception text is always logged; a build message carrying only ex.Message is
            // added only when createMessage is true.
            var pending = createMessage ? _Context.CreatePendingMessage(scope) : null;
            var data = new LogLineData(title + ": " + ex.ToString(), BrushKind2.Error, default(LogSource));
            _Context.StoreLogLine(new LogLine(data, pending, scope, null, default(BuildMessageState), default(BuildMessage)));
            if (pending != null)
            {
                var message = default(BuildMessage);
                message.Message = ex.Message;
                message.Type = ParsedBuildMessageType.Error;
                pending.Complete(message, 0);
            }
        }

        void OnCompleted()
        {
            _Project?.OnProjectBuilt(_Succeeded);
            _Controller.CompleteConfiguration(_BuildLog, _Succeeded);
        }

        class ConfigureScope : IOutputScope, IDisposable
        {
            ConfigureOperation _Operation;
            ILifetimeHandle _Scope;

            public ConfigureScope(ConfigureOperation operation, ILifetimeHandle scope)
            {
                _Operation = operation;
                _Scope = scope;
            }

            /// <summary>
            /// Ends only the lifetime handle; the parser stays with the operation.
            /// </summary>
            public void Dispose()
            {
                _Scope.Dispose();
            }

            public void WriteOutput(string line, bool isError = false)
            {
                // Scoped lines go through the shared parser with the scope attached, so they land
                // under that action.
                _Operation._Parser.ProcessScopedLine(line, isError ? OutputLineType.StdErr : OutputLineType.StdOut, _Scope, null);
            }
        }
    }

    enum BuildLogKind
    {
        Build = 0,
        Request = 1,
        Configuration = 2,
    }

    /// <summary>
    /// BuildSession.Finish reports only Succeeded as success; Failed, Canceled and Skipped all
    /// complete the log as Failed.
    /// </summary>
    public enum BuildOutcome
    {
        Succeeded = 0,
        Failed = 1,
        Canceled = 2,
        Skipped = 3,
    }
}
