/*
 * Turns the language service's log and parse activity into state for a status view. Each log
 * entry, which may arrive on any thread, is split into timestamped lines with exception details,
 * appended in colour to an in-memory log unless logging is suspended, and returned as fully
 * formatted text. Parse trackers count running parse operations, and together with the time of the
 * last error this count yields the engine state. RefreshStatus, when polled, subscribes to
 * workspace changes once a project manager exists, updates the memory report and raises change
 * events only for values that differ; the project snapshot list is cached until the workspace
 * changes.
 */
using CppProjectEngine;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using ProjectSnapshot = GalleRio.CppEngine.ProjectSnapshot;

namespace CppLanguageService
{
    public class ObservableEngineStatus : INotifyPropertyChanged, IObservableLanguageServiceStatus, EntryLogger.ILogBackend
    {
        /// <summary>
        /// DateTime.MinValue means no entry has arrived yet; the first entry's timestamp then
        /// becomes the origin for relative times.
        /// </summary>
        private DateTime _StartTime;
        private CppLanguageServiceObject _Service;
        /// <summary>
        /// Holds the state from the most recent read of State, which RefreshStatus compares
        /// against.
        /// </summary>
        private EngineState _LastReportedState;
        /// <summary>
        /// Null until Projects is read, and reset to null on every workspace change.
        /// </summary>
        private ProjectSnapshot[] _CachedProjects;
        private string _Filter;
        private bool _ProjectCallbacksRegistered;
        public Dravidor.GUI.WPF.Text.FastColorizedLog Log { get; set; } = new Dravidor.GUI.WPF.Text.FastColorizedLog();
        public LanguageServerMonitor LanguageServerMonitor => _Service.InnerService.LanguageServerMonitor;
        
        /// <summary>
        /// Changed only through Interlocked by ParseTracker instances.
        /// </summary>
        private int _ActiveParseOps;

        private System.Windows.Media.SolidColorBrush _ErrorBrush = System.Windows.Media.Brushes.Red;
        private System.Windows.Media.SolidColorBrush _WarningBrush = System.Windows.Media.Brushes.DarkGoldenrod;
        private System.Windows.Media.SolidColorBrush _TimeBrush = System.Windows.Media.Brushes.DarkCyan;
        private System.Windows.Media.SolidColorBrush _CodeDBBrush = System.Windows.Media.Brushes.DarkViolet;


        /// <summary>
        /// Maps inversely onto the inner log's Enabled flag; while suspended, lines are not
        /// appended to Log, but LogLineFromArbitraryThread still returns them.
        /// </summary>
        public bool SuspendLog 
        { 
            get => !_Service.InnerService.Log.Enabled;
            set
            {
                _Service.InnerService.Log.Enabled = !value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuspendLog)));
            }
        }

        internal ObservableEngineStatus(CppLanguageServiceObject service)
        {
			_Service = service;
            _Service.EnabledByDefault.ValueChanged += EnabledByDefault_ValueChanged;
            // Every entry of the service's log reaches the status through its backend.
            service.InnerService.Log.Backend = this;
	    }

        private void EnabledByDefault_ValueChanged(bool obj)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClangEngineIsDefault)));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set on error and exception entries; State reports Error for 500 ms after it.
        /// </summary>
        DateTime _LastErrorTime;


        internal struct LogLine
        {
            public readonly EntryLogger.EntryType EntryType;
            public readonly EntryLogger.Component Component;
            public readonly string FormattedText;
            public readonly TimeSpan Timestamp;
            public readonly TimeSpan? Duration;

            public LogLine(EntryLogger.EntryType entryType, EntryLogger.Component component, string formattedText, TimeSpan timestamp, TimeSpan? duration)
            {
                EntryType = entryType;
                Component = component;
                FormattedText = formattedText;
                Timestamp = timestamp;
                Duration = duration;
            }

            public string ToString(bool showComponent, bool showType)
            {
                // Hours are not wrapped at 24; for example, 1 h 2 min 3.004 s formats as
                // "[+1:02:03.004]" and 26 hours shows as "+26".
                var s = $"[+{(int)Timestamp.TotalHours}:{Timestamp.Minutes:d2}:{Timestamp.Seconds:d2}.{Timestamp.Milliseconds:d3}]";
                if (showComponent)
                    s += $" [{Component}]";
                if (showType)
                    s += $" [{EntryType}]";
                s += " " + FormattedText;
                // The duration is truncated to whole milliseconds; for example, 1.5009 s appends "
                // [1500 msec]".
                if (Duration != null)
                    s += $" [{(int)Duration.Value.TotalMilliseconds} msec]";
                return s;
            }

            private SolidColorBrush GetBrush(ObservableEngineStatus statusObject)
            {
                switch (EntryType)
                {
                    case EntryLogger.EntryType.Error:
                    case EntryLogger.EntryType.Exception:
                        return statusObject._ErrorBrush;
                    case EntryLogger.EntryType.Lifecycle:
                    case EntryLogger.EntryType.TimeTracking:
                        return statusObject._TimeBrush;
                    case EntryLogger.EntryType.Warning:
                        return statusObject._WarningBrush;
                    case EntryLogger.EntryType.Info:
                        // Only information lines from the code database get a colour; every other
                        // information line falls through to null and is appended without a brush.
                        if (Component == EntryLogger.Component.CodeDatabase)
                            return statusObject._CodeDBBrush;
                        break;
                }
                return null;
            }

            public void ApendToLog(Dravidor.GUI.WPF.Text.FastColorizedLog log, ObservableEngineStatus statusObject)
            {
                // The in-memory log shows neither component nor entry type; only the strings
                // returned by LogLineFromArbitraryThread include them.
                log.AppendLine(ToString(false, false), GetBrush(statusObject));
            }
        };

        public IEnumerable<string> LogLineFromArbitraryThread(EntryLogger.EntryType entryType, EntryLogger.Component component, string formattedText, DateTime timestamp, TimeSpan? duration, Exception relatedException)
        {
            // Entry types other than Error and Exception leave _LastErrorTime unchanged.
            switch (entryType)
            {
                case EntryLogger.EntryType.Error:
                case EntryLogger.EntryType.Exception:
                    _LastErrorTime = DateTime.Now;
                    break;
            }

            var relativeTime = TimeSpan.Zero;

            // The first entry gets relative time zero and fixes the origin; later entries are
            // measured from it until ResetRelativeTime moves it.
            if (_StartTime == DateTime.MinValue)
                _StartTime = timestamp;
            else
                relativeTime = timestamp - _StartTime;

            var lines = new List<LogLine>();
            // Multi-line text becomes one line per part with a trailing carriage return trimmed;
            // for example, "a\r\nb" yields "a" and "b".
            if (formattedText.Contains("\n"))
            {
                foreach (var line in formattedText.Split('\n'))
                    lines.Add(new LogLine(entryType, component, line.TrimEnd('\r'), relativeTime, duration));
            }
            else
                lines.Add(new LogLine(entryType, component, formattedText, relativeTime, duration));

            if (relatedException != null)
            {
                // The outermost exception adds a "Stack trace:" header typed as Error, and each
                // inner exception adds its message with the entry's own type; stack-trace lines
                // are typed as Error, tab-indented, and empty lines are dropped.
                for (Exception e = relatedException; e != null; e = e.InnerException)
                {
                    if (e != relatedException)
                        lines.Add(new LogLine(entryType, component, "Related exception: " + e.Message, relativeTime, duration));
                    else
                        lines.Add(new LogLine(EntryLogger.EntryType.Error, component, "Stack trace:", relativeTime, duration));
                    if (e.StackTrace != null)
                    {
                        foreach (var line in e.StackTrace.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                            lines.Add(new LogLine(EntryLogger.EntryType.Error, component, "\t" + line, relativeTime, duration));
                    }
                }
            }

            if (!SuspendLog)
                foreach (var l in lines)
                    l.ApendToLog(Log, this);

            // The formatted strings are produced lazily by Select and are returned whether or not
            // the log is suspended.
            return lines.Select(l => l.ToString(true, true));
        }

        public string ActiveTULabel { get; private set; }
        public string MemoryUsage { get; private set; }

        object IObservableLanguageServiceStatus.Log => Log;

        public EngineState State
        {
            get
            {
                EngineState state;
                
                // A recent error takes priority over parse activity; for example, an error 200 ms
                // ago reports Error even while parses are running.
                if ((DateTime.Now - _LastErrorTime).TotalMilliseconds < 500)
                    state = EngineState.Error;
                else if (_ActiveParseOps == 0)
                    state = EngineState.Inactive;
                else
                    state = EngineState.Active;

                // Every read records the state, so RefreshStatus compares against whichever read
                // came last.
                _LastReportedState = state;
                return state;
            }
                
        }

        public bool ClangEngineIsDefault
        {
            get => _Service.EnabledByDefault.Value;
            set
            {
                // Setting the same value does nothing; a change stores it and calls
                // MarkProjectForRecheck with null. The change notification comes from
                // EnabledByDefault_ValueChanged, not from this setter.
                if(_Service.EnabledByDefault.Value!=value)
                {
                    _Service.EnabledByDefault.Value = value;
                    _Service.ProjectManager.MarkProjectForRecheck(null);
                }
            }
        }

        public ProjectSnapshot[] Projects
        {
            get
            {
                if (_CachedProjects == null)
                    _CachedProjects = _Service.ProjectManager.GetProjectPaths().Select(p => _Service.ProjectManager.GetProjectSnapshot(p, this) ?? new ProjectSnapshot(this, _Service)).ToArray();
                return _CachedProjects;
            }
        }

        /// <summary>
        /// Null wrappers and wrappers whose backend is not a CodeSenseProjectWrapper are dropped.
        /// </summary>
        public IRemoteFSServerStatisticsObject[] RemoteFSProjects => _Service.ProjectManager.GetProjectWrappers().Select(s => (s?.Backend as CodeSenseProjectWrapper)?.RemoteStatistics).WhereNotNullArray();

        public string Filter
        {
            get { return _Filter; }
            set
            {
                _Filter = value;
                // Reading Projects here may rebuild the cache before each snapshot raises its
                // files-changed event.
                foreach (var p in Projects)
                    p.RaiseFilesChangedEvent();
            }
        }

        public void ReattachToAllProjects()
        {
            _Service.InnerHost.ReattachToAllProjects();
        }

        public void RefreshStatus()
        {
            // The subscription is made at most once, and calls made before ProjectManager exists
            // try again on the next refresh.
            if (!_ProjectCallbacksRegistered)
            {
                if (_Service.ProjectManager != null)
                {
                    _Service.ProjectManager.WorkspaceChanged += ProjectManager_ProjectStateChanged;
                    _ProjectCallbacksRegistered = true;
                }
            }

            var s = _Service.InnerService.GetMemStatistics();
            string newReport;
            // A total of zero is reported as unloaded; otherwise bytes are divided down to whole
            // megabytes, so 1,572,864,000 bytes shows as 1500 MB.
            if (s.TotalUsage == 0)
                newReport = "Clang IntelliSense unloaded";
            else
            {
                newReport = $"Memory usage{(s.Is64Bit ? " (64-bit)" : "")}: {(int)(s.TotalUsage / 1024 / 1024)} MB ({s.LoadedRdbCount} loaded RDBs)";
            }

            if (newReport != MemoryUsage)
            {
                MemoryUsage = newReport;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoryUsage)));
            }

            // The previous state is captured first because reading State overwrites
            // _LastReportedState.
            var oldState = _LastReportedState;

            if (State != oldState)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        }

        private void ProjectManager_ProjectStateChanged(object sender, EventArgs e)
        {
            // Clearing the cache makes the next read of Projects rebuild the snapshots.
            _CachedProjects = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Projects)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteFSProjects)));
        }

        private void RaiseStatusChangeEvent() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));

        class ParseTracker : IDisposable
        {
            private readonly ObservableEngineStatus _Status;

            public ParseTracker(ObservableEngineStatus st)
            {
                _Status = st;
                // Only the 0-to-1 and 1-to-0 transitions raise events, so overlapping parses
                // produce one start and one end notification.
                if(Interlocked.Increment(ref st._ActiveParseOps) == 1)
                    st.RaiseStatusChangeEvent();
            }
          
            public void Dispose()
            {
                if (Interlocked.Decrement(ref _Status._ActiveParseOps) == 0)
                    _Status.RaiseStatusChangeEvent();
            }
        }

        public IDisposable CreateParseTracker()
        {
            // Each returned tracker has to be disposed exactly once for the running-parse count to
            // return to zero.
            return new ParseTracker(this);
        }

        public void ResetRelativeTime()
        {
            // Later entries are measured from the current clock time rather than from an entry's
            // timestamp.
            _StartTime = DateTime.Now;
        }
    }
}
