/*
 * Exposes the C++ language service's engine status to WPF bindings: it turns incoming log entries
 * into timestamped, colour-coded lines in a FastColorizedLog and reports memory usage, engine
 * state and project snapshots through PropertyChanged. The constructor subscribes to the
 * EnabledByDefault setting and hands itself to the inner service. RefreshStatus, which callers
 * invoke to update the view, hooks ProjectsChanged once and recomputes the memory label and the
 * state. State is derived from two shared fields: the time of the last error, written by the log
 * callback, and a count of active parse operations kept by ParseTracker instances. Cached project
 * snapshots are dropped whenever the project manager reports a change.
 */
using CppProjectEngine.Settings;
using Dravidor;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Text;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using CppProjectEngine.Interfaces;
using MeldeTia;

namespace CppLanguageService
{
    public class ObservableEngineStatus : INotifyPropertyChanged, IObservableLanguageServiceStatus, Logging.ILogListener
    {
        /// <summary>
        /// Reference time for relative log timestamps, set by the first logged entry or by
        /// ResetRelativeTime; DateTime.MinValue means it is not yet set.
        /// </summary>
        private DateTime _StartTime;
        CppLanguageServiceObject _Service;
        /// <summary>
        /// Last value computed by the State getter; RefreshStatus compares a fresh State against it
        /// to decide whether to raise a change for State.
        /// </summary>
        EngineState _LastReportedState;
        /// <summary>
        /// Built on the first read of Projects and cleared by ProjectManager_ProjectStateChanged,
        /// so the next read rebuilds it.
        /// </summary>
        ProjectSnapshot[] _CachedProjects;
        string _Filter;

        internal ObservableEngineStatus(CppLanguageServiceObject service)
        {
            _Service = service;
            // Keeps bindings on ClangEngineIsDefault current when the host setting changes
            // elsewhere.
            _Service.Host.EnabledByDefault.ValueChanged += new Action<bool>(EnabledByDefault_ValueChanged);
            service.InnerService.l4.p(this);
        }

        private void EnabledByDefault_ValueChanged(bool obj)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(nameof(ClangEngineIsDefault)));
        }

        /// <summary>
        /// Splits multi-line text into one LogLine per segment with trailing CR removed, and adds
        /// exception details. Lines go to Log only while SuspendLog is false, but the formatted
        /// strings are returned either way.
        /// </summary>
        public IEnumerable<string> LogLineFromArbitraryThread(Logging.EntryType entryType, Logging.Component component, string formattedText, DateTime timestamp, TimeSpan? duration, Exception relatedException)
        {
            // Errors and critical errors stamp _LastErrorTime, which makes State report Error for
            // the next 500 ms.
            if (entryType == Logging.EntryType.Error || entryType == Logging.EntryType.CriticalError)
                _LastErrorTime = DateTime.Now;

            // The first entry sets the reference time and gets a zero offset itself; a later entry
            // 90.5 s after it is shown as [+0:01:30.500].
            var rTimestamp = TimeSpan.Zero;
            if (_StartTime == DateTime.MinValue)
                _StartTime = timestamp;
            else
                rTimestamp = timestamp - _StartTime;
            
            var lines = new List<LogLine>();
            if (formattedText.Contains('\n'))
            {
                foreach (var line in formattedText.Split('\n'))
                    lines.Add(new LogLine(entryType, component, line.TrimEnd('\r'), rTimestamp, duration));
            }
            else
                lines.Add(new LogLine(entryType, component, formattedText, rTimestamp, duration));

            if (relatedException != null)
            {
                // The outermost exception gets a "Stack trace:" header, and each inner exception
                // gets a "Related exception:" line with its message; each is followed by its own
                // frames.
                for(var e = relatedException; e != null; e = e.InnerException)
                {
                    if (e != relatedException)
                        lines.Add(new LogLine(entryType, component, "Related exception: " + e.Message, rTimestamp, duration));
                    else
                        lines.Add(new LogLine(Logging.EntryType.Error, component, "Stack trace:", rTimestamp, duration));
                    // StackTrace is null for an exception that was never thrown.
                    // RemoveEmptyEntries drops the blank pieces left by splitting CRLF on both
                    // characters.
                    if (e.StackTrace != null)
                        foreach(var line in e.StackTrace.Split(new[] { '\r','\n'}, StringSplitOptions.RemoveEmptyEntries))
                            lines.Add(new LogLine(Logging.EntryType.Error, component, "\t" + line, rTimestamp, duration));
                }
            }

            if (!SuspendLog)
                foreach (var line in lines)
                    line.ApendToLog(this.Log, this);

            // Returned strings include component and type, while lines appended to Log omit both
            // (ApendToLog formats with false, false).
            return lines.Select(l => l.ToString(true, true));
        }

        public string ActiveTULabel
        {
            get;
            private set;
        }

        /// <summary>
        /// Set by RefreshStatus, which raises a change only when the label text differs.
        /// </summary>
        public string MemoryUsage
        {
            get;
            private set;
        }

        /// <summary>
        /// One immutable rendered log row; Timestamp is relative to _StartTime.
        /// </summary>
        internal struct LogLine
        {
            public readonly Logging.EntryType EntryType;
            public readonly Logging.Component Component;
            public readonly string FormattedText;
            public readonly TimeSpan Timestamp;
            public readonly TimeSpan? Duration;

            public LogLine(Logging.EntryType entryType, Logging.Component component, string formattedText, TimeSpan timestamp, TimeSpan? duration)
            {
                EntryType = entryType;
                Component = component;
                FormattedText = formattedText;
                Timestamp = timestamp;
                Duration = duration;
            }

            /// <summary>
            /// Example: Timestamp 26:02:03.045, component X, type Info, duration 12.7 ms gives
            /// "[+26:02:03.045] [X] [Info] text [12 msec]". Hours come from TotalHours, so they do
            /// not wrap at 24, and the duration is truncated to whole milliseconds.
            /// </summary>
            public string ToString(bool showComponent, bool showType)
            {
                var rs = string.Format("[+{0}:{1:d2}:{2:d2}.{3:d3}]", (int)Timestamp.TotalHours, Timestamp.Minutes, Timestamp.Seconds,
                    Timestamp.Milliseconds);
                if (showComponent)
                    rs += string.Format(" [{0}]", Component);
                if (showType)
                    rs += string.Format(" [{0}]", EntryType);
                rs += " " + FormattedText;
                if (Duration.HasValue)
                    rs += string.Format(" [{0} msec]", (int)Duration.Value.TotalMilliseconds);
                return rs;
            }

            /// <summary>
            /// Yields null for Info entries from components other than CodeDB and for every type
            /// not listed; that null is passed on to AppendLine.
            /// </summary>
            SolidColorBrush GetBrush(ObservableEngineStatus statusObject)
            {
                switch (EntryType)
                {
                    case Logging.EntryType.Error:
                    case Logging.EntryType.CriticalError:
                        return statusObject._ErrorBrush;
                    case Logging.EntryType.BenchmarkResult:
                    case Logging.EntryType.Profile:
                        return statusObject._TimeBrush;
                    case Logging.EntryType.Warning:
                        return statusObject._WarningBrush;
                    case Logging.EntryType.Info:
                        if (Component == Logging.Component.CodeDB)
                            return statusObject._CodeDBBrush;
                        break;
                }
                return null;
            }

            public void ApendToLog(FastColorizedLog log, ObservableEngineStatus statusObject)
            {
                var brush = GetBrush(statusObject);
                log.AppendLine(ToString(false, false), brush);
            }
        }

        public FastColorizedLog Log { get; set; } = new FastColorizedLog();

        SolidColorBrush _ErrorBrush = System.Windows.Media.Brushes.Red;
        SolidColorBrush _WarningBrush = System.Windows.Media.Brushes.DarkGoldenrod;
        SolidColorBrush _TimeBrush = System.Windows.Media.Brushes.DarkCyan;
        SolidColorBrush _CodeDBBrush = System.Windows.Media.Brushes.DarkViolet;

        /// <summary>
        /// The flag is stored in the inner service rather than here. The setter raises a change on
        /// every assignment, even when the value is unchanged.
        /// </summary>
        public bool SuspendLog
        {
            get
            {
                return _Service.InnerService.l4.h();
            }
            set
            {
                _Service.InnerService.l4.j(value);
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("SuspendLog"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Explicit interface member that exposes the same log typed as object.
        /// </summary>
        object IObservableLanguageServiceStatus.Log => Log;

        public EngineState State
        {
            get
            {
                // Error wins for 500 ms after the last error; for example, an error logged 200 ms
                // ago gives Error even while parses run. Otherwise the state is Idle when no
                // ParseTracker is live and Processing when one is.
                var rs = (System.DateTime.Now - _LastErrorTime).TotalMilliseconds < 500 ? EngineState.Error : (_ActiveParseOps == 0 ? EngineState.Idle : EngineState.Processing);

                if (rs != _LastReportedState)
                {
                    _LastReportedState = rs;
                }
                return rs;
            }
        }

        /// <summary>
        /// The setter acts only on a real change: it writes the host setting and invalidates
        /// projects by passing null to InvalidateProject.
        /// </summary>
        public bool ClangEngineIsDefault
        {
            get
            {
                return _Service.Host.EnabledByDefault.Value;
            }
            set
            {
                if (value != _Service.Host.EnabledByDefault.Value)
                {
                    _Service.Host.EnabledByDefault.Value = value;
                    _Service.ProjectManager.InvalidateProject(null);
                }
            }
        }

        public ProjectSnapshot[] Projects
        {
            get
            {
                // Each project path maps to its snapshot, or to a new ProjectSnapshot when
                // GetProjectSnapshot returns null, so the array has one entry per path.
                if (_CachedProjects == null)
                    _CachedProjects = _Service.ProjectManager.GetProjectPaths()
                    .Select(p => _Service.ProjectManager.GetProjectSnapshot(p, this) ?? new ProjectSnapshot(this, _Service)).ToArray();
                return _CachedProjects;
            }
        }

        /// <summary>
        /// Recomputed on every read; projects whose Engine is not a ProjectCodeSense, or whose
        /// Statistics is null, are left out.
        /// </summary>
        public IRemoteFSServerStatisticsObject[] RemoteFSProjects => _Service.ProjectManager.GetProjects().Select(b => (b?.Engine as ProjectCodeSense)?.Statistics).WhereNotNullArray();

        bool _ProjectCallbacksRegistered;
        int _ActiveParseOps;
        DateTime _LastErrorTime;

        public string Filter
        {
            get
            {
                return _Filter;
            }
            set
            {
                _Filter = value;
                // Tells every snapshot to raise its files-changed event so views re-filter;
                // reading Projects here may rebuild the cache.
                foreach (var p in Projects)
                    p.RaiseFilesChangedEvent();
            }
        }

        public void RefreshStatus()
        {
            // Subscribes only once, and only after ProjectManager exists; while it is null, later
            // calls try again.
            if (!_ProjectCallbacksRegistered)
                if (_Service.ProjectManager != null)
                {
                    _Service.ProjectManager.ProjectsChanged += new EventHandler(ProjectManager_ProjectStateChanged);
                    _ProjectCallbacksRegistered = true;
                }

            string label;
            var memoryUsage = _Service.InnerService.t();
            if (memoryUsage.c == 0)
                label = "Clang IntelliSense unloaded";
            else
            {
                // Bytes are divided by 1048576 and truncated, so 157286400 gives 150 MB.
                var mb = (int)(memoryUsage.c / 1048576);
                var bitness = "";
                if(memoryUsage.a)
                    bitness = " (64-bit)";
                label = string.Format("Memory usage{0}: {1} MB ({2} loaded RDBs)", bitness, mb, memoryUsage.b.a);
            }
            if (label != MemoryUsage)
            {
                MemoryUsage = label;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MemoryUsage)));
            }

            // The old value is captured first because reading State overwrites _LastReportedState.
            var oldState = _LastReportedState;
            if (State != oldState)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));

        }

        private void ProjectManager_ProjectStateChanged(object sender, EventArgs e)
        {
            // Clearing the cache before notifying makes bindings that re-read Projects get a
            // rebuilt array.
            _CachedProjects = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Projects)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteFSProjects)));
        }

        void RaiseStatusChangeEvent()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
        }

        #region Parse tracking
        /// <summary>
        /// Counts overlapping parse operations; only the 0→1 and 1→0 transitions raise a State
        /// change. Interlocked keeps the count consistent when trackers are created and disposed on
        /// different threads.
        /// </summary>
        class ParseTracker : IDisposable
        {
            private readonly ObservableEngineStatus _Status;

            public ParseTracker(ObservableEngineStatus st)
            {
                _Status = st;
                if (Interlocked.Increment(ref st._ActiveParseOps) == 1)
                    st.RaiseStatusChangeEvent();
            }

            public void Dispose()
            {
                if (Interlocked.Decrement(ref _Status._ActiveParseOps) == 0)
                    _Status.RaiseStatusChangeEvent();
            }
        }

        /// <summary>
        /// Each returned tracker is meant to be disposed once, for example with using, when its
        /// parse operation ends.
        /// </summary>
        public IDisposable CreateParseTracker()
        {
            return new ParseTracker(this);
        }
        #endregion

        /// <summary>
        /// Later log entries are timed from this moment instead of from the first entry.
        /// </summary>
        public void ResetRelativeTime()
        {
            _StartTime = DateTime.Now;
        }
    }
}
