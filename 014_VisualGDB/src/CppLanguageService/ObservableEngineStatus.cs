/*
 * Collects language-engine log output and status for display. The constructor registers this
 * object as an external callback of the async log, which delivers entries through
 * LogLineFromArbitraryThread. Each entry is split into lines and timed relative to the first
 * entry. The lines are colour-coded into the FastColorizedLog unless logging is suspended, and
 * they are also returned as fully tagged strings. State is derived from the time of the last error
 * and from a counter of active parses that ParseTracker objects raise and lower. RefreshStatus
 * updates the memory text and raises State changes. The project list is cached until the project
 * manager reports a state change.
 */
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Text;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Clang.ASTMatcherGen;

namespace CppLanguageService
{
	public class ObservableEngineStatus : INotifyPropertyChanged, IObservableLanguageServiceStatus, IEngineLogObserver
	{
		/// <summary>
		/// Holds one display line of a log entry. Timestamp is the offset from the log's start
		/// time, not the wall-clock time.
		/// </summary>
		internal struct LogLine
		{
			public readonly Clang.ASTMatcherGen.EntryType EntryType;
			public readonly Clang.ASTMatcherGen.Component Component;
			public readonly string FormattedText;
			public readonly TimeSpan Timestamp;
			public readonly TimeSpan? Duration;

			public LogLine(Clang.ASTMatcherGen.EntryType entryType, Clang.ASTMatcherGen.Component component, string formattedText, TimeSpan timestamp, TimeSpan? duration)
			{
				EntryType = entryType;
				Component = component;
				FormattedText = formattedText;
				Timestamp = timestamp;
				Duration = duration;
			}

			public string ToString(bool showComponent, bool showType)
			{
				// TotalHours is not capped at 23. For example, 1 h 2 min 3.004 s gives
				// "[+1:02:03.004]", and 26 hours gives "[+26:00:00.000]".
				string prefix = string.Format("[+{0}:{1:d2}:{2:d2}.{3:d3}]", (int)Timestamp.TotalHours, Timestamp.Minutes, Timestamp.Seconds, Timestamp.Milliseconds);

				if (showComponent)
					prefix += string.Format(" [{0}]", Component);
				if (showType)
					prefix += string.Format(" [{0}]", EntryType);

				prefix += " " + FormattedText;

				if (Duration != null)
					prefix += string.Format(" [{0} msec]", (int)Duration.Value.TotalMilliseconds);

				return prefix;
			}

			private SolidColorBrush GetBrush(ObservableEngineStatus statusObject)
			{
				// Errors are shown in red, time and active-TU changes in cyan, and warnings in
				// goldenrod. A DBAccess entry is coloured only when it comes from CodeDB. Every
				// other case returns null.
				switch (EntryType)
				{
					case Clang.ASTMatcherGen.EntryType.Error:
					case Clang.ASTMatcherGen.EntryType.FatalError:
						return statusObject._ErrorBrush;
					case Clang.ASTMatcherGen.EntryType.Time:
					case Clang.ASTMatcherGen.EntryType.ActiveTUChange:
						return statusObject._TimeBrush;
					case Clang.ASTMatcherGen.EntryType.Warning:
						return statusObject._WarningBrush;
					case Clang.ASTMatcherGen.EntryType.DBAccess:
						if (Component == Clang.ASTMatcherGen.Component.CodeDB)
							return statusObject._CodeDBBrush;
						else
							break;
				}

				return null;
			}

			public void ApendToLog(FastColorizedLog log, ObservableEngineStatus statusObject)
			{
				// The on-screen log omits the component and type tags, which the strings returned
				// to the async log include.
				log.AppendLine(ToString(false, false), GetBrush(statusObject));
			}
		}

		private DateTime _StartTime;
		private CppLanguageServiceObject _Service;
		public CppProjectEngine.LanguageServerMonitor LanguageServerMonitor { get { return _Service.InnerService.LanguageServerMonitor; } }

		public bool SuspendLog
		{
			get { return _Service.InnerService.AsyncLog.IsSuspended(); }
			set
			{
				_Service.InnerService.AsyncLog.SetSuspended(value);
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("SuspendLog"));
			}
		}


		public event PropertyChangedEventHandler PropertyChanged;
		public FastColorizedLog Log { get; set; } = new FastColorizedLog();
		SolidColorBrush _ErrorBrush = Brushes.Red, _WarningBrush = Brushes.DarkGoldenrod, _TimeBrush = Brushes.DarkCyan, _CodeDBBrush = Brushes.DarkViolet;

		internal ObservableEngineStatus(CppLanguageServiceObject service)
		{
			_Service = service;
			// Changes to EnabledByDefault are re-raised as ClangEngineIsDefault notifications.
			_Service.EnabledByDefault.ValueChanged += new Action<bool>(EnabledByDefault_ValueChanged);
			service.InnerService.AsyncLog.AddExternalCallback(this);
		}

		void EnabledByDefault_ValueChanged(bool obj)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("ClangEngineIsDefault"));
		}

		public IEnumerable<string> LogLineFromArbitraryThread(Clang.ASTMatcherGen.EntryType entryType, Clang.ASTMatcherGen.Component component, string formattedText, DateTime timestamp, TimeSpan? duration, Exception relatedException)
		{
			if (entryType == Clang.ASTMatcherGen.EntryType.Error || entryType == Clang.ASTMatcherGen.EntryType.FatalError)
				_LastErrorTime = DateTime.Now;

			TimeSpan ts = TimeSpan.Zero;
			// The first entry received sets the start time and gets offset zero; later entries are
			// measured from it. ResetRelativeTime moves the start time to now.
			if (_StartTime == DateTime.MinValue)
				_StartTime = timestamp;
			else
				ts = timestamp - _StartTime;

			List<LogLine> lines = new List<LogLine>();

			// Each physical line becomes its own LogLine with the same type, offset and duration.
			// For example, "a\r\nb" yields "a" and "b", because the trailing '\r' is trimmed.
			if (formattedText.Contains("\n"))
			{
				foreach (string l in formattedText.Split('\n'))
					lines.Add(new LogLine(entryType, component, l.TrimEnd('\r'), ts, duration));
			}
			else
				lines.Add(new LogLine(entryType, component, formattedText, ts, duration));


			// Walks the exception and its inner exceptions. The outermost one adds a "Stack
			// trace:" header of type Error. Each inner one adds its message with the entry's own
			// type. Every exception in the chain then adds its stack frames, tab-indented and
			// typed Error, with blank lines dropped.
			if (relatedException != null)
				for (Exception ex = relatedException; ex != null; ex = ex.InnerException)
				{
					if (ex != relatedException)
						lines.Add(new LogLine(entryType, component, "Related exception: " + ex.Message, ts, duration));
					else
						lines.Add(new LogLine(EntryType.Error, component, "Stack trace:", ts, duration));

					if (ex.StackTrace != null)
						foreach (string s in ex.StackTrace.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
							lines.Add(new LogLine(EntryType.Error, component, "\t" + s, ts, duration));

				}


			// While logging is suspended, nothing is shown, but the tagged lines are still
			// returned to the async log.
			if (!SuspendLog)
				foreach (var v in lines)
					v.ApendToLog(Log, this);

			// The query is deferred, so the tagged strings are built only when the caller
			// enumerates them.
			return from l in lines
				   select l.ToString(true, true);
		}


		public string ActiveTULabel { get; private set; }
		public string MemoryUsage { get; private set; }

		object IObservableLanguageServiceStatus.Log { get { return Log; } }

		public EngineState State
		{
			get
			{
				EngineState s;
				// An error within the last 500 ms takes precedence over parse activity. The getter
				// also stores its answer in _LastReportedState, which RefreshStatus compares
				// against.
				if ((DateTime.Now - _LastErrorTime).TotalMilliseconds < 500)
					s = EngineState.Error;
				else if (_ActiveParseOps == 0)
					s = EngineState.Idle;
				else
					s = EngineState.Running;

				_LastReportedState = s;
				return s;
			}
		}

		EngineState _LastReportedState;


		public bool ClangEngineIsDefault { get { return _Service.EnabledByDefault.Value; }
			set
			{
				// Only a real change writes the value and calls UnregisterProject with null.
				// Assigning the current value does nothing.
				if (_Service.EnabledByDefault.Value != value)
				{
					_Service.EnabledByDefault.Value = value;
					_Service.ProjectManager.UnregisterProject(null);
				}
			}
		}

		ProjectSnapshot[] _CachedProjects;
		public ProjectSnapshot[] Projects
		{
			get
			{
				if (_CachedProjects == null)
					_CachedProjects = _Service.ProjectManager.GetKnownProjects().Select(p => _Service.ProjectManager.FindByFile(p, this) ?? new ProjectSnapshot(this, _Service)).ToArray();
				return _CachedProjects;
			}
		}

		public IRemoteFSServerStatisticsObject[] RemoteFSProjects
		{
			get
			{
				// This list is rebuilt on every read. Null entries, and backends that are not
				// CodeSenseProject, are dropped.
				return _Service.ProjectManager.GetProjectBackends().Select(r => (r?.Backend as CodeSenseProject)?.Statistics).WhereNotNullArray();
			}
		}


		string _Filter;
		public string Filter
		{
			get { return _Filter; }
			set
			{
				_Filter = value;
				// The filter is not applied here; each project snapshot is told to raise its
				// files-changed event. The Filter property itself raises no PropertyChanged.
				foreach (var p in Projects)
					p.RaiseFilesChangedEvent();
			}
		}

		public void ReattachToAllProjects()
		{
			_Service.InnerService.RestartService();
		}

		bool _ProjectCallbacksRegistered;

		public void RefreshStatus()
		{
			// Subscription waits until a project manager exists, and the flag makes it happen only
			// once.
			if (!_ProjectCallbacksRegistered)
				if (_Service.ProjectManager != null)
				{
					_Service.ProjectManager.ProjectStateChanged += ProjectManager_ProjectStateChanged;
					_ProjectCallbacksRegistered = true;
				}

			MemoryUsageInfo mi = _Service.InnerService.GetMemoryUsageInfo();

			string s;
			// Zero private bytes is reported as the engine being unloaded. Otherwise the byte
			// count is truncated to whole megabytes; for example, 3,221,225,472 bytes shows 3072
			// MB.
			if (mi.TotalPrivateBytes == 0)
				s = "Clang IntelliSense unloaded";
			else
			{
				int mb = (int)(mi.TotalPrivateBytes / (1024 * 1024));
				string is64bit = "";
				if (mi.Is64Bit)
					is64bit = " (64-bit)";
				s = string.Format("Memory usage{0}: {1} MB ({2} loaded RDBs)", is64bit, mb, mi.LoadedTUCount);
			}

			if (s != MemoryUsage)
			{
				MemoryUsage = s;
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("MemoryUsage"));
			}

			// The previous state is read before the State getter overwrites it. The event fires
			// only when the recomputed state differs, for example when Error expires 500 ms after
			// the last error and the state turns Idle.
			var lastReportedState = _LastReportedState;
			if (State != lastReportedState)
				if (PropertyChanged != null)
					PropertyChanged(this, new PropertyChangedEventArgs("State"));
		}

		void ProjectManager_ProjectStateChanged(object sender, EventArgs e)
		{
			_CachedProjects = null;
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs("Projects"));
				PropertyChanged(this, new PropertyChangedEventArgs("RemoteFSProjects"));
			}
		}

		DateTime _LastErrorTime;

		void RaiseStatusChangeEvent()
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs("State"));
		}

		int _ActiveParseOps;
		class ParseTracker : IDisposable
		{
			private readonly ObservableEngineStatus _Status;

			public ParseTracker(ObservableEngineStatus st)
			{
				_Status = st;
				// Only the 0-to-1 change raises a state event, and only the 1-to-0 change in
				// Dispose raises one again, so nested trackers stay silent. Interlocked keeps the
				// count exact across threads.
				if (System.Threading.Interlocked.Increment(ref st._ActiveParseOps) == 1)
					st.RaiseStatusChangeEvent();
			}

			public void Dispose()
			{
				if (System.Threading.Interlocked.Decrement(ref _Status._ActiveParseOps) == 0)
					_Status.RaiseStatusChangeEvent();
			}
		}

		public IDisposable CreateParseTracker()
		{
			return new ParseTracker(this);
		}

		public void ResetRelativeTime()
		{
			_StartTime = DateTime.Now;
		}
	}
}
