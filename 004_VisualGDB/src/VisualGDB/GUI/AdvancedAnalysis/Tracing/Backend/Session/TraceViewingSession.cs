using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;
using ZalmeZa.Debugging.Tracing;
using ZalmeZa.FileFormats.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// The trace that a GDB debug session records (/trace, a debug run with tracing parameters): the
	/// enabled tracepoints of the exported tracepoint set are set in GDB as dynamic printf points
	/// that print a tagged line with the values of their traced items and let the program go on;
	/// the session reads those lines from GDB's console stream and counts them as events of their
	/// tracepoint. A tracepoint that GDB cannot set keeps GDB's error. Without an exported set
	/// (/traceconfig:) nothing is traced: the project's own tracepoint store (TracepointCache) is
	/// not in this build.
	/// </summary>
	internal class TraceViewingSession : ITraceRecording, ITraceViewingSession, ITraceSessionStopper
	{
		const string EventTag = "trace:";

		/// <summary>
		/// GDB's $_trace_value("expression"): the expression's value as text, evaluated where the
		/// program stands, or the error in angle brackets; a value that cannot be read (an invalid
		/// pointer) is recorded as its error instead of stopping the program at the hit.
		/// </summary>
		const string ValueFunction = "python exec(\"class TraceValue(gdb.Function):\\n  def __init__(self):\\n    super(TraceValue, self).__init__('_trace_value')\\n  def invoke(self, expression):\\n    try:\\n      return str(gdb.parse_and_eval(expression.string()))\\n    except Exception as e:\\n      return '<' + str(e) + '>'\\nTraceValue()\")";

		readonly GdbSession2 _Session;
		readonly TracingParameterSet _Parameters;
		readonly List<LiveTracepoint> _Tracepoints = new List<LiveTracepoint>();
		readonly List<RecordedEvent> _Events = new List<RecordedEvent>();
		DateTime _StartTime;
		readonly Dictionary<PersistentTracepointLocation, string> _NameOverrides = new Dictionary<PersistentTracepointLocation, string>();
		readonly TraceViewingPreferences.TracepointCustomizationRecord[] _Customization;
		readonly TracepointFolder _RootFolder = new TracepointFolder();
		readonly object _Lock = new object();
		string _PendingOutput = "";
		bool _Recording;

		public event EventHandler TracingStarted;
		public event EventHandler TracepointsChanged;

		public TraceViewingSession(GdbSession2 session, TracingParameterSet parameters)
		{
			_Session = session;
			_Parameters = parameters;
			ExportedTracepointSet set = parameters.FileName == null ? null : XmlTools.LoadObject<ExportedTracepointSet>(parameters.FileName);
			_Customization = set?.Customization ?? new TraceViewingPreferences.TracepointCustomizationRecord[0];
			foreach (var record in _Customization)
				if (record.NameOverride != null)
					_NameOverrides[record.Location] = record.NameOverride;
			foreach (var record in set?.Tracepoints.EnsureNotNull() ?? new PersistentTracepointCollection.TracepointRecord[0])
				if (record?.Tracepoint.State == TracepointState.Enabled)
					_Tracepoints.Add(new LiveTracepoint(this, _Tracepoints.Count, record));
		}

		/// <summary>
		/// Sets the tracepoints in GDB and starts reading their events. Called once the program is
		/// loaded and before it runs.
		/// </summary>
		public void Start()
		{
			_Session.RawLineReceived += OnRawLineReceived;
			_StartTime = DateTime.Now;
			_Recording = true;
			string valueError = null;
			if (_Tracepoints.Any(t => t.TracedItems.Length > 0))
			{
				var result = _Session.ExecuteCommandFormat("{0}", ValueFunction);
				if (result == null || !result.Succeeded)
					valueError = "GDB cannot record traced items: " + (result?.ErrorMessage ?? "it did not answer");
			}
			foreach (var tracepoint in _Tracepoints)
				tracepoint.Set(valueError);
			TracepointsChanged?.Invoke(this, EventArgs.Empty);
			TracingStarted?.Invoke(this, EventArgs.Empty);
		}

		public void StopSession()
		{
			bool wasRecording = _Recording;
			_Recording = false;
			_Session.RawLineReceived -= OnRawLineReceived;
			if (wasRecording)
				_Stopped?.Invoke(this, EventArgs.Empty);
		}

		ITracingGUIHost _Host;
		EventHandler _Stopped;

		public ITracingGUIHost GetHost() => _Host;

		public void SetHost(ITracingGUIHost host) => _Host = host;

		public void AddStoppedHandler(EventHandler handler) => _Stopped += handler;

		/// <summary>
		/// GDB prints the lines of a dynamic printf before the records that follow them, and the
		/// answer to a command after everything printed before it; so once a command has been
		/// answered, every event sent so far has been counted.
		/// </summary>
		public void WaitForPendingData()
		{
			if (_Recording && !_Session.GdbExited)
				_Session.ExecuteMi("-list-features");
		}

		void OnRawLineReceived(ResponseSession context, GdbEventTarget target, GdbStreamKind kind, string line, object sender, DateTime time)
		{
			if (!_Recording || line == null || !line.StartsWith("~"))
				return;

			// One printed line may come in several console records; events are whole lines.
			string[] lines;
			lock (_Lock)
			{
				_PendingOutput += KeyValueSplitter.Unescape(line.Substring(1));
				int end = _PendingOutput.LastIndexOf('\n');
				if (end < 0)
					return;
				lines = _PendingOutput.Substring(0, end).Split('\n');
				_PendingOutput = _PendingOutput.Substring(end + 1);
			}

			foreach (var text in lines)
			{
				if (!text.StartsWith(EventTag))
					continue;
				string[] fields = text.Substring(EventTag.Length).Split('\t');
				int index;
				if (int.TryParse(fields[0], out index) && index >= 0 && index < _Tracepoints.Count)
					_Tracepoints[index].RecordEvent(fields.Skip(1).ToArray());
			}
		}

		public string TraceFilePath => _Parameters.ReportFile;

		public ITracepointCollection Tracepoints => new TracepointList(this);

		/// <summary>
		/// The events of this session are counted per tracepoint and keep their values there; no
		/// ITraceEvent (an event of a stored trace file) belongs to it.
		/// </summary>
		public StructuredTraceData LoadEventData(ITraceEvent firstEvent)
		{
			throw new ArgumentException("The event does not belong to this trace session", nameof(firstEvent));
		}

		public ITraceSessionStopper Stopper => this;

		/// <summary>
		/// A session recorded through GDB's console has no tool windows: no annotations in the
		/// editor, no data views, no tracepoint editing, no event navigation and no memory view.
		/// </summary>
		public ITraceAnnotationManager AnnotationManager => null;
		public ITraceDataViewManager ViewManager => null;
		public ITracepointEditController EditController => null;
		public ITraceEventNavigator Navigator => null;
		public IMemoryReader DataAnnotator => null;
		public ITracingGUIHost GUIHost => null;

		public TraceEventIterator IterateAllEvents() => new EventIterator(this);

		/// <summary>
		/// Walks the events of all tracepoints in the order GDB printed them; events recorded after
		/// the iterator reached the end are found by the next step forward.
		/// </summary>
		class EventIterator : TraceEventIterator
		{
			readonly TraceViewingSession _Owner;
			int _Index = -1;

			public EventIterator(TraceViewingSession owner)
			{
				_Owner = owner;
			}

			public int TotalCount
			{
				get
				{
					lock (_Owner._Events)
						return _Owner._Events.Count;
				}
			}

			public ITraceEvent Step(NavigationDirection direction)
			{
				lock (_Owner._Events)
				{
					int next = direction == NavigationDirection.Forward ? _Index + 1 : (_Index < 0 ? _Owner._Events.Count : _Index) - 1;
					if (next < 0 || next >= _Owner._Events.Count)
						return null;
					_Index = next;
					return _Owner._Events[next];
				}
			}
		}

		/// <summary>
		/// One line that a tracepoint printed: its data is the "item=value" fields, tab-separated.
		/// </summary>
		class RecordedEvent : ITraceEvent
		{
			readonly LiveTracepoint _Tracepoint;
			string _Name;

			public RecordedEvent(LiveTracepoint tracepoint, int serialNumber, int localSerialNumber, TimeSpan timestamp, string[] values)
			{
				_Tracepoint = tracepoint;
				SerialNumber = serialNumber;
				LocalSerialNumber = localSerialNumber;
				ProcessingTimestamp = timestamp;
				Data = Encoding.UTF8.GetBytes(string.Join("\t", values));
			}

			public int SerialNumber { get; }
			public int LocalSerialNumber { get; }
			public IStoredPhysicalTracepoint Tracepoint => _Tracepoint;
			public TimeSpan ProcessingTimestamp { get; }
			public byte[] Data { get; }
			public int DataSize => Data.Length;
			public bool IsFavorite { get; set; }
			public bool IsInjected => false;
			public EventPresenterState PresenterState { get; } = new EventPresenterState();

			/// <summary>
			/// The name the user gave the event, else its tracepoint's name.
			/// </summary>
			public string UserFriendlyName
			{
				get => _Name ?? _Tracepoint.u;
				set => _Name = value.NullIfEmpty();
			}

			public override string ToString() => "#" + SerialNumber;
		}

		public void Dispose()
		{
			StopSession();
		}

		class TracepointList : ITracepointCollection
		{
			readonly TraceViewingSession _Owner;

			public TracepointList(TraceViewingSession owner)
			{
				_Owner = owner;
			}

			public TracepointGroup[] AllTracepoints => _Owner._Tracepoints.ToArray();

			public event EventHandler TracepointsChanged
			{
				add => _Owner.TracepointsChanged += value;
				remove => _Owner.TracepointsChanged -= value;
			}

			public TracepointFolder RootTracepointFolder => _Owner._RootFolder;

			public IEnumerable<TraceViewingPreferences.TracepointCustomizationRecord> AllCustomizationRecords => _Owner._Customization;

			public void SetTracepointNameOverride(TracepointGroup tracepoint, string value)
			{
				var location = ((LiveTracepoint)tracepoint).Record.Tracepoint.Location;
				lock (_Owner._NameOverrides)
				{
					if (string.IsNullOrEmpty(value))
						_Owner._NameOverrides.Remove(location);
					else
						_Owner._NameOverrides[location] = value;
				}
			}

			public string GetTracepointNameOverride(PersistentTracepointLocation tracepoint)
			{
				lock (_Owner._NameOverrides)
					return _Owner._NameOverrides.GetOrDefault(tracepoint);
			}
		}

		/// <summary>
		/// A tracepoint of the set as it stands in GDB, with the events recorded for it.
		/// </summary>
		internal class LiveTracepoint : TracepointGroup, ILiveTracepoint, IStoredPhysicalTracepoint
		{
			readonly TraceViewingSession _Owner;
			readonly int _Index;
			public readonly PersistentTracepointCollection.TracepointRecord Record;
			readonly List<string[]> _Events = new List<string[]>();
			DateTime _LastEventTime;

			public LiveTracepoint(TraceViewingSession owner, int index, PersistentTracepointCollection.TracepointRecord record)
			{
				_Owner = owner;
				_Index = index;
				Record = record;
			}

			/// <summary>
			/// The traced items that the tracepoint records, in the order of its configuration.
			/// </summary>
			public string[] TracedItems => Record.Tracepoint.Configuration.EnsureNotNull().Where(s => s != null && s.Mode != VariableTraceMode.None && !string.IsNullOrEmpty(s.ID)).Select(s => s.ID).ToArray();

			public void Set(string valueError)
			{
				var cache = Record.Cache;
				if (string.IsNullOrEmpty(cache.FileName))
				{
					Error = new Exception("The '" + Record.Tracepoint.Location + "' could not be resolved: the tracepoint set gives no source line for it");
					return;
				}
				if (valueError != null && TracedItems.Length > 0)
				{
					Error = new Exception(valueError);
					return;
				}

				// Each value is printed as text by $_trace_value, so an item of any type can be
				// recorded; the text passes through a convenience variable, which GDB prints as it is
				// (a plain function result would be copied into the program's memory by a call to
				// its malloc); every argument is quoted, so an expression may hold spaces. The items
				// also make the point's condition (always true): GDB reads a condition in the scope of
				// the location when the point is set, so an item that does not exist there is refused
				// now, instead of stopping the program at the first hit without a stop record.
				string format = EventTag + _Index + string.Concat(TracedItems.Select(item => "\t" + item.Replace("%", "%%") + "=%s")) + "\n";
				string arguments = string.Concat(TracedItems.Select((item, i) => " " + Quote("($_trace" + i + " = $_trace_value(" + Quote(item) + "), $_trace" + i + ")")));
				string condition = TracedItems.Length == 0 ? "" : "-c " + Quote("(" + string.Concat(TracedItems.Select(item => "(" + item + "), ")) + "1)") + " ";
				var result = _Owner._Session.ExecuteMi("-dprintf-insert " + condition + Quote(cache.FileName + ":" + cache.Line) + " " + Quote(format) + arguments);
				if (result == null || !result.Succeeded)
					Error = new Exception(result?.ErrorMessage ?? "GDB did not answer");
			}

			static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\t", "\\t").Replace("\n", "\\n") + "\"";

			public void RecordEvent(string[] values)
			{
				lock (_Owner._Events)
				{
					lock (_Events)
					{
						_Owner._Events.Add(new RecordedEvent(this, _Owner._Events.Count, _Events.Count, DateTime.Now - _Owner._StartTime, values));
						_Events.Add(values);
						_LastEventTime = DateTime.Now;
					}
				}
			}

			/// <summary>
			/// The values of each recorded event, as "item=value" in the order of TracedItems.
			/// </summary>
			public string[][] RecordedEvents
			{
				get
				{
					lock (_Events)
						return _Events.ToArray();
				}
			}

			public ILiveTracepoint i_2 => this;

			public bool ShouldHideEvents { get; set; }

			/// <summary>
			/// The tracepoint set gives its tracepoints no level.
			/// </summary>
			public TracepointLevelName LevelString => null;

			public TracepointGroup LogicalTracepoint => this;

			public PersistentTracepointLocation TracepointID => Record.Tracepoint.Location;

			public string Description => Record.Cache.UserFriendlyName;

			/// <summary>
			/// The set's tracepoints stand at source lines; none watches an expression.
			/// </summary>
			public LinkedExpressionInfo LinkedExpressionInfo => null;

			/// <summary>
			/// The events hold their values as text, with no binary layout.
			/// </summary>
			public SchemaNode[] Schema => null;

			public VisualGDBExtensibility.FileAndLine SourceLocation => string.IsNullOrEmpty(Record.Cache.FileName) ? default(VisualGDBExtensibility.FileAndLine) : new VisualGDBExtensibility.FileAndLine(Record.Cache.FileName, Record.Cache.Line - 1);

			/// <summary>
			/// The session reads the source file where it stands; it keeps no copy.
			/// </summary>
			public byte[] OriginalFileContents => null;

			public long DataCollected
			{
				get
				{
					lock (_Owner._Events)
						return _Owner._Events.Where(e => e.Tracepoint == this).Sum(e => (long)e.DataSize);
				}
			}

			public Postprocessor[] Postprocessors => new Postprocessor[0];

			public TracepointGroup Tracepoint => this;

			public Exception Error { get; private set; }

			public TracepointState CurrentState => Record.Tracepoint.State;

			public int EventCount
			{
				get
				{
					lock (_Events)
						return _Events.Count;
				}
			}

			public DateTime LastEventTime
			{
				get
				{
					lock (_Events)
						return _LastEventTime;
				}
			}

			public string UserFriendlyName => _Owner.Tracepoints.GetTracepointNameOverride(Record.Tracepoint.Location) ?? Record.Cache.UserFriendlyName;

			/// <summary>
			/// The tracepoint's name, else its source line, else its ID.
			/// </summary>
			public string u => UserFriendlyName ?? (string.IsNullOrEmpty(Record.Cache.FileName) ? Record.Tracepoint.Location.LocationID : Record.Cache.FileName + ":" + Record.Cache.Line);
		}
	}
}
