/*
 * Receives real-time watch packets, decodes them and routes each decoded record to the watch or
 * data source it belongs to. Packets arrive either from the debugger channel or, when the host
 * extension supplies a custom data source, from a worker thread. Watches are created on request by
 * resolving a name as an RTOS thread, then as an instrumented function symbol, and otherwise by
 * evaluating it in GDB and matching its type to an RTOS object type or a parsable watch type.
 * Function watches live in an address-keyed dictionary that is locked on every access, because
 * records can arrive on the worker thread while watches are added or removed. Debugger session
 * events are re-raised as this backend's own events, and a parse failure stops all decoding until
 * a target reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.VisualGDBUserPreferences;
using VisualGDB.GUI.AdvancedAnalysis;
using GDBController;
using System.Threading;
using VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend;
using Dravidor.GUI.Portable.SmartTextEditors;
using Dravidor.GUI.WPF.SmartTextEditors;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using LanlaLix.Logic;

// ReSharper disable once CheckNamespace
internal class RealTimeWatchBackend : IRealTimeWatchBackend, DebugOption, IBasicCompletionProvider
{
	/// <summary>
	/// Passed to ApplyOptions when registering this backend, and also used to filter
	/// WriteChannelData, which ignores packets carrying any other tag.
	/// </summary>
	const int DataProtocolTagEmbeddedRTWPacket = 68;

	GdbCompletionHost _Process;
	ConstantFormatter _ProtocolParser = new ConstantFormatter();
	/// <summary>
	/// Is not stored in _ThreadWatches and is fed only by OccupancyRecord events, each of which
	/// adds a record of length 1 at the event time.
	/// </summary>
	FunctionWatch _OverflowDataSource = new FunctionWatch(null, 0, 0);
	/// <summary>
	/// Set by the first processed packet, which makes RealTimeWatchEnabled true even when there is
	/// no profiler context.
	/// </summary>
	bool _DataReceived;
	DynamicRealTimeWatchPreset _ThreadsPreset;
	ThreadManager _RTOSDataSource;
	RealtimeWatchManager _RTOSPresetObjectProvider;
	RealTimeWatchMonitor _ObjectParser;
	ICustomRealTimeWatchDataSource _DataSource;
	Thread _ProcessingThread;
	IRealTimeTimeUnit[] _RawTimeUnits = new StandardTimeUnit[] { StandardTimeUnit.Cycles, StandardTimeUnit.Microseconds };
	/// <summary>
	/// Maps an instrumented function's address to its watch, and is guarded by locking the
	/// dictionary itself.
	/// </summary>
	Dictionary<ulong, FunctionWatch> _ThreadWatches = new Dictionary<ulong, FunctionWatch>();
	/// <summary>
	/// Once a parse exception sets this, _ProcessData drops all input until OnResetDetected clears
	/// it.
	/// </summary>
	bool _CriticalError;
	ConstantFormatter.ConstantKind.OverheadRecord _Overhead;
	/// <summary>
	/// The first counter counts timing records with Length 0 and the second counts those with a
	/// non-zero Length, and neither is reset in this class.
	/// </summary>
	int _ConsecutiveTicksZeroCount;
	int _ConsecutiveTimestampsZeroCount;
	/// <summary>
	/// Ensures that the all-zero timer warning is raised at most once for each backend instance.
	/// </summary>
	bool _ZeroTimerWarningDisplayed;

	/// <summary>
	/// Index is the value passed to SetFunctionReporting, and Address is this watch's key in
	/// _ThreadWatches.
	/// </summary>
	class FunctionWatch : ExpressionDataProviderBase
	{
		public readonly int Index;
		public readonly ulong Address;

		public FunctionWatch(string name, int index, ulong address) : base(name)
		{
			base.Label = "Timing diagram";
			Index = index;
			Address = address;
		}
	}

	public IResourceOccupancyDataSource OverflowEventDataSource => _OverflowDataSource;
	/// <summary>
	/// Throws when e is null. Otherwise it registers for tagged packets, starts the worker thread
	/// if a custom source exists, subscribes to session events, and builds the thread preset when
	/// the profiler supports RTOS threads.
	/// </summary>
	public RealTimeWatchBackend(GdbCompletionHost a, MbedSettingsBase e)
	{
		_Process = a;
		if (e == null)
			throw new Exception("Real-time watch can only be used with embedded projects");

		(e as IDebugController)?.ApplyOptions(DataProtocolTagEmbeddedRTWPacket, this);

		// When this source is non-null, WriteChannelData ignores debugger packets, so only one
		// feed path drives the parser.
		_DataSource = (a.Context.Host as IVisualGDBEmbeddedDebugExtension)?.RealTimeWatchDataSource;
		if (_DataSource != null)
		{
			_ProcessingThread = new Thread(RunCustomDataSource);
			_ProcessingThread.Start();
		}

		a.Session.StopReceived += _OnStopReceived;
        a.Session.CommandSending += _OnCommandSending;
		a.Session.SessionEnded += _OnSessionEnded;
		a.Session.StopPrepared += _OnStopPrepared;
		a.CloseRequested += _OnSavingPreferences;
		if (CustomTimingUnit != null)
		{
			CustomTimingUnit.TicksCalibrated += _OnTicksCalibrated;
			CustomTimingUnit.Initialized += _OnProfilerInitialized;
			if (CustomTimingUnit.SupportsRTOSThreads)
			{
				// _ThreadsPreset is assigned inline here, and its Watches list is filled later
				// when a WatchListResetRecord arrives.
				DynamicPresets = new[] { _ThreadsPreset = new DynamicRealTimeWatchPreset() { Name = "Show RTOS threads", UniqueID = "com.dravidor.rtos.threads" } };
				_RTOSDataSource = new ThreadManager(CustomTimingUnit);
				_RTOSPresetObjectProvider = new RealtimeWatchManager(CustomTimingUnit, _RTOSDataSource);
			}
		}
		_ObjectParser = new RealTimeWatchMonitor();
	}

	/// <summary>
	/// Runs on _ProcessingThread. The handlers are attached before RunFromWorkerThread so that data
	/// it delivers reaches _ProcessData, and any exception is logged and ends the thread.
	/// </summary>
	public void RunCustomDataSource()
	{
		try
		{
			_DataSource.DataReceived += _ProcessData;
			_DataSource.ResetDetected += OnResetDetected;
			_DataSource.RunFromWorkerThread();
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, @"custom real-time watch read failed");
		}
	}

	/// <summary>
	/// Acts only on a signal stop inside the scheduler-starting hook. In that case it takes a hold
	/// on the session and hands it to a new thread, which releases it after reparsing failed
	/// watches and applying the execution status.
	/// </summary>
	private void _OnStopPrepared(ResponseSession process, StopContext b)
	{
		_InferiorLocker l = new _InferiorLocker { Backend = this, Process = process };
		if (b.Reason == GDBController.KnownStopReason.SignalReceived && b.Notification?.Results?.GetString(@"frame.func") == @"DravidorRTOSHooks_FreeRTOS_SchedulerStarting")
		{
			l.Lock = b.Session.CreateHold(true);
			new Thread(l.Callback).Start();
		}
	}

	/// <summary>
	/// Carries state into the thread callback. The using block releases Lock even if the reparse
	/// throws, and any exception is silently swallowed.
	/// </summary>
	class _InferiorLocker
	{
		public RealTimeWatchBackend Backend;
		public CompletionHandle Lock;
		public ResponseSession Process;

		public void Callback()
		{
			try
			{
				using (Lock)
				{
					Backend.ReparseFailedWatches?.Invoke(Backend);
					((GdbSession2)Process).ApplyExecutionStatus(GdbDebugger.RegisterSet.ArmCore);
				}
			}
			catch
			{
			}
		}
	}

	private void _OnProfilerInitialized(object sender, EventArgs e)
	{
		InitCompleted?.Invoke(this, e);
	}

	public IRealTimeTimeUnit[] RawTimeUnits
	{
		get => _RawTimeUnits;
		set => _RawTimeUnits = value;
	}

	/// <summary>
	/// Also stops the custom data source, if there is one, after listeners are notified.
	/// </summary>
	private void _OnSessionEnded(ResponseSession a)
	{
		SessionEnded?.Invoke(this, EventArgs.Empty);
		_DataSource?.Stop();
	}

	/// <summary>
	/// Tells the profiler that the target is resuming before raising SessionResumed, each time a
	/// command is sent.
	/// </summary>
	private void _OnCommandSending(ResponseSession process, ExecutionState2 packet)
	{
		CustomTimingUnit?.OnTargetResuming((GdbSession2)process);
		SessionResumed?.Invoke(this, EventArgs.Empty);
	}

	private void _OnStopReceived(ResponseSession a, ItemEventArgs b)
	{
		SessionStopped?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Enabled when there is a profiler context, or once any packet has been processed.
	/// </summary>
	public bool RealTimeWatchEnabled => CustomTimingUnit != null || _DataReceived;

	public bool IsSoftwareTracingEnabled => (_Process?.Context?.q as MbedSettingsBase)?.Trace != null;

	public string TimeUnitName => @"ticks";

	public event EventHandler SessionEnded;
	public event EventHandler SessionResumed;
	public event EventHandler SessionStopped;
	public event EventHandler ReadyToSavePreferences;
	public event TicksCalibratedHandler TicksCalibrated;
	public event CriticalErrorHandler CriticalErrorDetected;
	public event EventHandler InitCompleted;
	public event ReparseFailedWatchesHandler ReparseFailedWatches;

	/// <summary>
	/// Null when the context is not MbedSettingsBase or has no profiler, so most callers null-check
	/// it.
	/// </summary>
	ProfilerContext CustomTimingUnit => (_Process?.Context?.q as MbedSettingsBase)?.Profiler;

	public RealTimeWatchPreferences Preferences
	{
		get
		{
			return (_Process?.Context?.Preferences?.GetValue(false) as DebugPreferencesBase)?.RealTimeWatchPreferences;
		}

		set
		{
			// The setter does nothing when no preferences object is available. Otherwise it stores
			// the value and saves immediately.
			DebugPreferencesBase pp = _Process?.Context?.Preferences?.GetValue(true) as DebugPreferencesBase;

			if (pp == null)
				return;

			pp.RealTimeWatchPreferences = value;
			_Process.Context.Preferences.Save();
		}
	}

	public RawOverheadReport OverheadReport
	{
		get
		{
			// The snapshot stays at its default when there is no profiler or GetOverhead throws,
			// so the totals then report default values.
			ProfilerContext.OverheadSnapshot report = default(ProfilerContext.OverheadSnapshot);
			try
			{
				if (CustomTimingUnit != null)
					report = CustomTimingUnit.GetOverhead();
			}
			catch
			{
			}

			// Overheads are relative to BaseTime from the last OverheadRecord and stay null until
			// one arrives; for example, BaseTime 100, CheckTime 130 and ReportTime 150 give 30 and
			// 50.
			return new RawOverheadReport
			{
				CheckOverhead = _Overhead?.CheckTime - _Overhead?.BaseTime,
				ReportingOverhead = _Overhead?.ReportTime - _Overhead?.BaseTime,
				TotalAppTime = report.TotalAppTime,
				TotalOverhead = report.TotalOverhead
			};
		}
	}

	public IEnumerable<DynamicRealTimeWatchPreset> DynamicPresets { get; set; }

	/// <summary>
	/// Write-only, and the value is ignored when there is no RTOS thread source.
	/// </summary>
	public ulong UtilizationMeasuringPeriod
	{
		set
		{
			if (_RTOSDataSource != null)
				_RTOSDataSource.UtilizationMeasuringPeriod = value;
		}
	}

	IBasicCompletionProvider IRealTimeWatchBackend.CompletionProvider => this;
	public bool StopOnOverflow
	{
		get => CustomTimingUnit?.StopOnOverflow ?? false;
		set
		{
			var context = CustomTimingUnit;
			if (context != null)
				context.StopOnOverflow = value;
		}
	}
	/// <summary>
	/// Resolves by request kind: thread name, raw symbol, Clang ID, or plain text tried as a thread
	/// and then as a symbol.
	/// </summary>
	public IRealtimeDataProvider ParseExpression(AdvancedWatchRequest a, bool create)
	{
		// Thread-name requests never reach symbol lookup. With create set, the lookup result is
		// returned even when it is null.
		if (a is RealtimeWatchRequest.ByThreadName rbtn)
		{
			var rtt = _RTOSDataSource?.FindThreadWatch(rbtn.Name);
			
			//Important to use returns below to prevent the expression from being evaluated in GDB
			if (rtt != null || create)
				return rtt;
			if (a.Text == @"$CPU")
				throw new Exception(@"Idle thread not created yet. Cannot measure CPU utilization.");
			throw new Exception(@"Unknown RTOS thread: " + a.Text);
		}

		if (a is RealtimeWatchRequest.ByRawSymbolName rbrsn)
		{
			return _ParseSymbol(rbrsn.RawSymbolName, a);
		}

		if (a is RealtimeWatchRequest.ByClangID cid)
		{
			// A leading "@Z" has its first character replaced, so "@Zabc" becomes "_Zabc".
			var s = cid.ClangGlobalID;
			if (s.StartsWith(@"@Z"))
				s = @"_" + s.Substring(1);

			return _ParseSymbol(s, a);
		}

		var v = _RTOSDataSource?.FindThreadWatch(a.Text);
		if (v != null)
			return v;

		
		return _ParseSymbol(a.Text, a);
	}

	/// <summary>
	/// ELF symbols of the two function StepCode types take the instrumented-function path, and
	/// everything else is evaluated through GDB.
	/// </summary>
	private IRealtimeDataProvider _ParseSymbol(string a, AdvancedWatchRequest originalRequest)
	{
		// Without a profiler, s is the default value with a null Name, which forces the GDB path.
		var s = CustomTimingUnit?.FindSymbol(a) ?? default(ElfSymbol);

		if (s.Name == null || (s.Type != StepCode.ValueTwo && s.Type != StepCode.ValueTenAlt))
		{
			// The session's current thread (b) and frame (a), as -1 tells GDB's evaluation.
			var frame = (b: -1, a: -1);
			var res = _Process.Session.RunCommandByKind(a, frame.b, frame.a, out _, null);
			if (res != null)
			{
				var type = _Process.Session.GetVariableType(res);
				if (type != null)
				{
					RTOSObject matchedObject = default(RTOSObject);
					var transportMode = RealTimeWatchMonitor.WatchType.Unknown;
					// A registered RTOS object type is tried first, and ParseWatchType is used
					// only when none matches; an unmatched matchedObject has null
					// PresentationForms.
					if (CustomTimingUnit == null || !CustomTimingUnit.RTOSObjectTypes.TryGetValue(type, out matchedObject))
						transportMode = _ObjectParser.ParseWatchType(type);
					if (matchedObject.PresentationForms == null && transportMode == RealTimeWatchMonitor.WatchType.Unknown)
						throw new Exception("Don't know how to trace " + a + " of type '" + type + "'. Please ensure that you have all tracing options enabled on the Dynamic Analysis page of project properties");
					// Takes the address from the variable's value first, falls back to evaluating
					// &(expr), and throws if both fail.
					if (!GDBWorkaroundDatabase.ParseAddr(_Process.Session.GetVariableValue(res), out var val))
						if (!GDBWorkaroundDatabase.ParseAddr(_Process.Session.EvaluateExpression("&(" + a + ")", frame.b, frame.a, true), out val))
							throw new Exception(@"Failed to determine the address of " + a);
					
					foreach (var trans in matchedObject.Transformations.EnsureNotNull())
						trans.Apply(ref val);

					// Parsable watch types return before the NULL check, so an address of 0 is
					// accepted for them.
					if (transportMode != RealTimeWatchMonitor.WatchType.Unknown)
						return _ObjectParser.CreateProvider(_Process.Session, a, (uint) val, transportMode);

					if (val == 0)
						throw new Exception(a + @" is NULL");

					// Picks the first form whose Expression, formatted with the address as {0},
					// evaluates to Value or one of OtherValues. Forms without an Expression match
					// unconditionally, and results are cached so each distinct expression string
					// is evaluated once.
					RTOSObjectPresentation chosenForm = null;
					var evaluatedForms = new Dictionary<string, string>();

					foreach (var f in matchedObject.PresentationForms)
					{
						if (f.Expression != null)
						{
							if (!evaluatedForms.TryGetValue(f.Expression, out var result))
								evaluatedForms[f.Expression] = result = _Process.Session.EvaluateExpression(string.Format(f.Expression, val), frame.b, frame.a, true);

							if (result != f.Value)
								if (f.OtherValues == null || !f.OtherValues.Contains(result))
									continue;
						}

						chosenForm = f;
						break;
					}
					if (chosenForm == null)
						throw new Exception(@"Could not detect the presentation form for the RTOS object");
					// The address is cast to 32 bits for the provider.
					return _RTOSPresetObjectProvider.CreateProvider(_Process.Session, a, (uint) val, matchedObject, chosenForm);
				}
			}
			// The error text depends on whether the request came by name.
			if (originalRequest is RealtimeWatchRequest.ByName)
				throw new Exception(@"Could not resolve " + a + ". Please try adding it via context menu in code, via Code Map, or Embedded Memory Explorer");
			throw new Exception(a + @" is not a global symbol and cannot be analyzed with real-time watch.");

		}
		if (s.Type == StepCode.ValueTwo || s.Type == StepCode.ValueTenAlt)
		{
			// CustomTimingUnit is non-null here, because s could only have a function type if it
			// came from FindSymbol.
			var func = CustomTimingUnit.FindInstrumentedFunction(a);
			if (func == null)
			{
				if (!CustomTimingUnit.FunctionProfilingEnabled)
					throw new Exception(@"Real-time analysis for functions is not enabled. Please enable it on the Dynamic Analysis page of VisualGDB Project Properties.");
				throw new Exception(@"Could not find " + a + @" in the instrumented function list. Please ensure it is selected for instrumentation on the Dynamic Analysis page of VisualGDB Project Properties.");
			}
			// The duplicate check and the later insert are done under separate locks, and
			// reporting is enabled before the watch is inserted.
			lock (_ThreadWatches)
			{
				if (_ThreadWatches.ContainsKey(func.Symbol.Address))
					throw new Exception(@"'" + a + @"' is already being tracked");
			}
			var data = new FunctionWatch(originalRequest.Text, func.Index, func.Symbol.Address);
			CustomTimingUnit.SetFunctionReporting(func.Index, true);
			// Pausing toggles target reporting for this function, and disposal removes the watch
			// and disables reporting.
			data.PausedChanged += _OnWatchPaused;
			data.Disposed += _OnWatchDeleted;
			lock (_ThreadWatches)
				_ThreadWatches[func.Symbol.Address] = data;
			return data;
		}
		throw new Exception(@"Real-time watch only supports tracking function calls.");
	}

	public void WriteChannelData(int tag, byte[] data, int start, int length)
	{
		if (tag != DataProtocolTagEmbeddedRTWPacket)
			return;
		if (_DataSource != null)
			return;
		_ProcessData(data, start, length);
	}

	/// <summary>
	/// Does nothing, because WriteChannelData decodes data immediately.
	/// </summary>
	public void Flush()
	{
	}

	/// <summary>
	/// The first call raises InitCompleted only when there is no profiler, since the profiler's
	/// Initialized event covers that case. The bytes are then appended and every record the parser
	/// returns is drained.
	/// </summary>
	private void _ProcessData(byte[] data, int start, int length)
	{
		if (_CriticalError)
			return;

		if (!_DataReceived)
		{
			_DataReceived = true;
			if (CustomTimingUnit == null)
				InitCompleted?.Invoke(this, EventArgs.Empty);
		}

		try
		{
			_ProtocolParser.Append(data, start, length);
			for (; ; )
			{
				var evt = _ProtocolParser.TryGetNextRecord();
				if (evt == null)
					break;
				// Has no continue, so ObjectId records are also tested against the later record
				// types.
				if (evt is ConstantFormatter.ConstantKind.ObjectIdRecord objectId)
					_ObjectParser?.Dispatch(objectId);

				if (evt is ConstantFormatter.ConstantKind.TimingRecord measurement)
				{
					if (measurement.Length == 0)
						_ConsecutiveTicksZeroCount++;
					else
						_ConsecutiveTimestampsZeroCount++;

					// Warns after more than 10 zero-length timings when no non-zero one has ever
					// arrived; for example, 11 zeros in a row warn, but a single earlier non-zero
					// record suppresses the warning permanently.
					if (_ConsecutiveTicksZeroCount > 10 && _ConsecutiveTimestampsZeroCount == 0 && !_ZeroTimerWarningDisplayed)
					{
						_ZeroTimerWarningDisplayed = true;
						_DisplayError("All times reported by the target are zero. Make sure the target supports instruction counter, or provide a custom performance counter function.");
					}

					lock (_ThreadWatches)
					{
						// Timings for addresses that have no watch are dropped.
						if (_ThreadWatches.TryGetValue(measurement.FunctionAddress, out var wf))
							wf.AddRecord(new ResourceOccupancyRecord { Start = measurement.Start, Length = measurement.Length });
					}

					continue;
				}

				if (evt is ConstantFormatter.ConstantKind.OccupancyRecord occupancy)
				{
					_OverflowDataSource.AddRecord(new ResourceOccupancyRecord { Start = occupancy.Time, Length = 1 });
					continue;
				}

				if (evt is ConstantFormatter.ConstantKind.OverheadRecord overhead)
				{
					_Overhead = overhead;
					continue;
				}

				if (evt is ConstantFormatter.ConstantKind.WatchListResetRecord fls)
				{
					// Rebuilds the thread list, refreshes the preset's watches, and then lets
					// listeners retry watches that previously failed to resolve.
					_RTOSDataSource?.ResetThreads(fls.Threads, fls.Time);
					if (_ThreadsPreset != null)
						_ThreadsPreset.Watches = _RTOSDataSource?.GetThreadWatches(true);
					ReparseFailedWatches?.Invoke(this);
					continue;
				}

				if (evt is ConstantFormatter.ConstantKind.WatchUpdateRecord flp)
				{
					_RTOSDataSource?.OnThreadSwitched(flp.Thread, flp.Time);
					continue;
				}

				if (evt is ConstantFormatter.ConstantKind.ObjectEventRecord objectEvent)
				{
					_RTOSPresetObjectProvider?.RouteRecord(objectEvent);
					continue;
				}

				if (evt is ConstantFormatter.ConstantKind.TicksRecord ticks)
				{
					TicksCalibrated?.Invoke(this, ticks.TicksPerSecond);
					continue;
				}
			}
		}
		catch (Exception ex)
		{
			// Any exception stops all further decoding until OnResetDetected.
			_CriticalError = true;
			_DisplayError(ex.Message);
		}
	}

	/// <summary>
	/// Resets the parser, clears the error flag and the displayed error (via null), notifies the
	/// profiler, and discards function watch data; the overflow source is not cleared.
	/// </summary>
	public void OnResetDetected()
	{
		_ProtocolParser.Reset();
		_CriticalError = false;
		_DisplayError(null);
		CustomTimingUnit?.OnTargetReset();
		lock (_ThreadWatches)
			foreach (var w in _ThreadWatches)
				w.Value.DiscardCollectedData();
	}

	private void _DisplayError(string error)
	{
		CriticalErrorDetected?.Invoke(this, error);
	}

	/// <summary>
	/// Returns null without a profiler. Otherwise it lists $CPU and the thread names when a thread
	/// source exists, followed by instrumented functions sorted by raw name and shown demangled
	/// when possible.
	/// </summary>
	private List<BasicCompletionSuggestion> _GetCompletionSuggestions()
	{
		if (CustomTimingUnit == null)
			return null;

		var objs = new List<BasicCompletionSuggestion>();
		var saved = _RTOSDataSource?.GetThreadWatches(false);
		if (saved != null)
		{
			objs.Add(new BasicCompletionSuggestion(){Icon = CompletionPopupItemType.CPU, DisplayText = @"$CPU", RawValue = @"$CPU"});
			objs.AddRange(saved.Select(x => new BasicCompletionSuggestion() { Icon = CompletionPopupItemType.Thread, DisplayText = x.Request.Text, RawValue = x.Request.Text }));
		}
		var vp = NameDemangler.Create();
		var provider = CustomTimingUnit.InstrumentedFunctionNames();
		if (provider != null)
			objs.AddRange(provider.OrderBy(s => s).Select(s => new BasicCompletionSuggestion() { DisplayText = vp?.Demangle(s) ?? s, RawValue = s, Icon = CompletionPopupItemType.Function }));
		return objs;
	}

	public IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar)
	{
		// A session starts on explicit invocation (char 0) or when an identifier character is
		// typed.
		if (typedChar == 0 || Lexer2.IsIdentifierChar(typedChar))
			return new BasicCompletionSession(_GetCompletionSuggestions());
		return null;
	}

	void _OnSavingPreferences(object sender, EventArgs e)
	{
		ReadyToSavePreferences?.Invoke(this, e);
	}

	private void _OnTicksCalibrated(long dt)
	{
		TicksCalibrated?.Invoke(this, dt);
	}

	private void _OnWatchPaused(object sender, EventArgs e)
	{
		// Target reporting follows the watch's pause state.
		CustomTimingUnit.SetFunctionReporting((sender as FunctionWatch).Index, !(sender as FunctionWatch).Paused);
	}

	private void _OnWatchDeleted(object sender, EventArgs e)
	{
		// Removal is keyed by address, and reporting is then turned off if a profiler exists.
		lock (_ThreadWatches)
			_ThreadWatches.Remove((sender as FunctionWatch).Address);
		CustomTimingUnit?.SetFunctionReporting((sender as FunctionWatch).Index, false);
	}
}
