/*
 * Keeps a set of live tracepoints in step with a trace session and records their events into a
 * trace file. Callers queue tracepoint updates, which are merged and applied either on a worker
 * thread or right away. Each update resolves a tracepoint through the descriptors from
 * TraceSymbolManager and then compiles and binds one trace program per physical location. The
 * results are stored in _TracepointInfos and published as handles to _Tracepoints. Tracing starts
 * on the first update that has an enabled tracepoint. CloseTraceSession then disposes the session
 * and the trace file, and it runs only once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using BSPEngine;
using ZalmeZa.FileFormats.TraceFiles;
using ZalmeZa.Debugging.Tracing;
using VisualGDB.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using MeldeTia.Tools;

/// <summary>
/// Every private setter below raises a property change notification, so bound views follow the
/// pending and retry flags.
/// </summary>
public class TracepointController : ObservableBase, IObservableTracingController, INotifyPropertyChanged
{
	private readonly TraceableBase _TraceSymbolManager;
	readonly TracepointCollection _Tracepoints;
	public TraceableBase TraceSymbolManager => _TraceSymbolManager;
	public ITracepointCollection Tracepoints => _Tracepoints;

	/// <summary>
	/// Holds one entry per location that has been resolved, bound or has failed. Every access locks
	/// the dictionary itself, because the update path and the exception path both change it.
	/// </summary>
	readonly Dictionary<PersistentTracepointLocation, LiveTracepointEntry> _TracepointInfos = new Dictionary<PersistentTracepointLocation, LiveTracepointEntry>();

	private bool _CanRetryStarting;
	ITraceSession _Session;
	readonly ISettingsSource _SettingsSource;
	readonly ITraceProgramCompiler _Compiler;
	readonly TracingOptions _Options;
	readonly ITracepointCache _Cache;
	/// <summary>
	/// Holds the time at which updates were last resumed. DateTime.MinValue means updates are
	/// suspended with no end, and UpdateTracepoints waits until this is cleared.
	/// </summary>
	DateTime _StatsReset = DateTime.Now;
	TraceFile _Data;
	/// <summary>
	/// This is an int rather than a bool so that Interlocked.Exchange can make CloseTraceSession
	/// run only once.
	/// </summary>
	int _IsFinalized;
	bool _TracingStarted;
	ILiveMemoryEvaluator _LiveMemoryEvaluator;
	/// <summary>
	/// Holds (time, byte count) samples that GetTraceStatus uses to compute a rate over a sliding
	/// window of StatUpdateIntervalMs.
	/// </summary>
	readonly Queue<EventSample> _Stats = new Queue<EventSample>();
	/// <summary>
	/// Guards _Data and _Stats. PhysicalBinding.WriteRecords takes it too, so trace writes are
	/// serialized with status, snapshot and close.
	/// </summary>
	readonly object _PerUploadLock = new object();
	/// <summary>
	/// Serializes whole ApplyTracepointUpdates passes.
	/// </summary>
	readonly object _AccessLock = new object();
	readonly object _ProgressLock = new object();
	/// <summary>
	/// Caches source files by path. LoadSourceFile fills it on the first request for each path.
	/// </summary>
	readonly Dictionary<string, SourceFile> _SourceFiles = new Dictionary<string, SourceFile>();
	/// <summary>
	/// Holds pending requests and is locked on itself. A non-empty list means a worker thread has
	/// already been started and will drain the list.
	/// </summary>
	List<TracepointUpdate> _RequestedTracepointUpdates = new List<TracepointUpdate>();
	const int StatUpdateIntervalMs = 5000;
	bool _TraceStartPending;

	public event EventHandler StatusChanged;
	public event EventHandler<TracepointResolvedEventArgs> TracepointResolved;
	
	public bool CanRetryStarting
	{
		get => _CanRetryStarting;
		private set
		{
			_CanRetryStarting = value;
			OnPropertyChanged(nameof(CanRetryStarting));
		}
	}

	public bool TraceStartPending
	{
		get => _TraceStartPending;
		private set
		{
			_TraceStartPending = value;
			OnPropertyChanged(nameof(TraceStartPending));
		}
	}

	/// <summary>
	/// Setting true stores MinValue, which suspends updates indefinitely. Setting false stores the
	/// current time, so updates still wait another TraceUpdateDelay milliseconds.
	/// </summary>
	public bool UpdatesSuspended { set => _StatsReset = value ? DateTime.MinValue : DateTime.Now; }

	public TracepointController(TraceableBase mgr, ITraceSession session, ITraceProgramCompiler compiler, ISettingsSource settingsSource, TracingOptions options, ITraceLogSink logSink, ITracepointCache cache, bool traceStartPending)
	{
		_Tracepoints = new TracepointCollection(logSink);
		_TraceSymbolManager = mgr;
		_Session = session;
		_SettingsSource = settingsSource;
		_Compiler = compiler;
		_Options = options;
		_Cache = cache;
		_TraceStartPending = traceStartPending;
	}

	bool _TracepointUpdatePending;
	public bool TracepointUpdatePending
	{
		get => _TracepointUpdatePending;
		private set
		{
			_TracepointUpdatePending = value;
			OnPropertyChanged(nameof(TracepointUpdatePending));
		}
	}

	/// <summary>
	/// Builds a status line from the trace file and the session. Samples older than 5000 ms are
	/// dropped first. The rate is the current count minus the oldest remaining sample's count,
	/// divided by that sample's age. For example, a sample 3 s old holding 1,000,000 with a current
	/// count of 4,000,000 gives 1,000,000/sec. Each call enqueues a new sample, so the window
	/// depends on how often the status is polled.
	/// </summary>
	public TraceStatus GetTraceStatus()
	{
		lock (_PerUploadLock)
		{
			var d = _Data;
			if (d == null)
				return new TraceStatus("No tracepoints have been created", DateTime.MinValue);
			while (_Stats.Count > 0)
			{
				var s = _Stats.Peek();
				if (s.Age.TotalMilliseconds > StatUpdateIntervalMs)
					_Stats.Dequeue();
				else
					break;
			}

			string speed = "";
			long count = _Session?.c_4 ?? 0;
			if (_Stats.Count > 0)
			{
				var s = _Stats.Peek();
				var seconds = s.Age.TotalSeconds;
				// A rate is shown only once the oldest sample is over a second old, to avoid
				// dividing by a tiny interval.
				if (seconds > 1 && count > 0)
				{
					var perSec = (count - s.Bytes) / seconds;
					speed = ", " + KeyValueSplitter.FormatSize(count, true) + " total, " + KeyValueSplitter.FormatSize((long) perSec, true) + "/sec";
				}
			}
			_Stats.Enqueue(new EventSample(DateTime.Now, count));
			string savedCount = _Session?.j_2(TraceFormatOptions.a);
			string sc = savedCount;
			if (!string.IsNullOrEmpty(sc))
				sc = ", " + sc;
			return new TraceStatus($"{d.a_2.Length} active tracepoints, {d.k_2} events {speed}{sc}", d.g);
		}
	}

	/// <summary>
	/// Returns null until the first update has created the trace file.
	/// </summary>
	public TraceEventIterator CreateSnapshot()
	{
		lock (_PerUploadLock)
			return _Data?.b_2(new FrameFilter.AllFrameFilter(), null, null);
	}

	/// <summary>
	/// Runs its body only once, even if called concurrently. The file is kept if k_2 was above zero
	/// or the session carries an ExportedDescription. Otherwise it is deleted and no report is
	/// announced.
	/// </summary>
	public void CloseTraceSession(TracepointCache session)
	{
		if (Interlocked.Exchange(ref _IsFinalized, 1) != 0)
			return;
		// Disposing the session clears _Session, which also ends any wait loop in
		// UpdateTracepoints.
		ActionDisposable.DisposeAndClear(ref _Session);
		string reportPath = null;
		TraceFileViewState foundCommonPath = null;
		lock (_PerUploadLock)
		{
			reportPath = _Data?.q;
			// The k_2 count is read before _Data is disposed below, because the keep-or-delete
			// decision needs it afterwards.
			bool hadToResumeDevice = (_Data?.k_2 ?? 0) > 0;
			try
			{
				_Data.z();
				foundCommonPath = _Data?.t(session != null ? session.Journal?.o() : null, null);
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to complete the trace file");
			}
			ActionDisposable.DisposeAndClear(ref _Data);
			if (!hadToResumeDevice)
			{
				if (session?.ExportedDescription == null)
				{
					Diagnostics2.Log.Info("Deleting " + reportPath + " because it has not recorded any events");
					Cleaner.DeleteFileIfExists(reportPath);
					reportPath = null;
				}
			}
		}
		// Stores the condensed view, or null when completing the file failed.
		if (session != null)
			session.Journal.d = foundCommonPath?.BuildCondensedView();
		if (reportPath != null)
		{
			// The report announcement runs through AppHost.Invoke, while the XML export runs on
			// the calling thread.
			AppHost.Invoke(() =>
			{
				AppHost.l3.i_2.u2("Tracing report created.");
				AppHost.l3?.t_2?.g_2(new ProjectReportFileInfo(ProjectReportType.Tracing, reportPath, PathUtil2.Canonicalize(reportPath)), AppHost.l3.m1.Tracing.OpenReportsAfterSessions);
			});
			if (session?.ExportedDescription != null)
				XMLTraceReport.FromBinaryTraceReport(reportPath, session.ExportedDescription);
		}
	}

	/// <summary>
	/// Passing null means there is no journal and no XML export, and the file is deleted when k_2
	/// is zero.
	/// </summary>
	public void StopTracing() => CloseTraceSession(null);

	public void BeginUpdatingTracepoints(PersistentTracepoint[] tracepoints) => QueueTracepointUpdate(tracepoints, false);

	/// <summary>
	/// Requests are ignored when the array is empty, unless a halt cycle is forced. Only the first
	/// request into an empty queue starts a worker thread, because that worker merges everything
	/// queued before it drains. With forceUpdateNow the update runs on this thread and its
	/// exceptions propagate.
	/// </summary>
	public void QueueTracepointUpdate(PersistentTracepoint[] tracepoints, bool forceDeviceHaltCycle, bool forceUpdateNow = false)
	{
		if (tracepoints.IsNullOrEmpty() && !forceDeviceHaltCycle)
			return;

		bool wait;
		lock (_RequestedTracepointUpdates)
		{
			wait = _RequestedTracepointUpdates.Count > 0;
			_RequestedTracepointUpdates.Add(new TracepointUpdate(tracepoints, forceDeviceHaltCycle));
			// The backing field is set inside the lock, and the notification is raised after the
			// lock is released.
			_TracepointUpdatePending = true;
		}

		if (forceUpdateNow)
			UpdateTracepoints(true);
		else if (!wait)
			new Thread(AsyncTracepointUpdate).Start();
		OnPropertyChanged(nameof(TracepointUpdatePending));
	}

	/// <summary>
	/// Polls every 100 ms until updates are no longer suspended and, when session flag a is set, a
	/// live memory evaluator has arrived. The immediately argument skips the wait. For example,
	/// with TraceUpdateDelay 500, a resume at time t still blocks at t+200 and proceeds at t+600.
	/// </summary>
	void UpdateTracepoints(bool immediately)
	{
		bool replaceAll = false;
		bool forceUpdate = false;
		if (_Session == null)
			return;
		bool waitForLiveMemory = (_Session.q_2 & TraceFlags2.a) != 0;
		bool reported = false;

		while (true)
		{
			DateTime suspendedSince = _StatsReset;
			bool suspended;
			if (suspendedSince != DateTime.MinValue)
				suspended = (DateTime.Now - suspendedSince).TotalMilliseconds < _Options.TraceUpdateDelay;
			else
				suspended = true;

			if (immediately || !suspended && (!waitForLiveMemory || _LiveMemoryEvaluator != null))
				break;

			if (!reported)
			{
				reported = true;
				if (suspended)
					Diagnostics2.Log.Info("Tracepoint updates are suspended. Waiting...");
				else
					Diagnostics2.Log.Info("Tracepoint controller is waiting for the live memory engine...");
			}

			// Stops waiting if CloseTraceSession has cleared the session in the meantime.
			if (_Session == null)
				return;
			Thread.Sleep(100);
		}

		if (reported)
			Diagnostics2.Log.Info("Tracepoint updates are nwo resumed. Applying queued updates...");

		PersistentTracepoint[] tracepoints;
		lock (_RequestedTracepointUpdates)
		{
			// Later requests overwrite earlier ones for the same location, and the flags are ORed.
			// For example, if one request enables X and a later one disables X, only the disable
			// is applied.
			var merged = new Dictionary<PersistentTracepointLocation, PersistentTracepoint>();
			foreach (var request in _RequestedTracepointUpdates)
			{
				replaceAll |= request.ReplaceAll;
				forceUpdate |= request.ForceUpdate;
				foreach (var tp in request.Tracepoints2.EnsureNotNull())
					merged[tp.Location] = tp;
			}

			tracepoints = merged.Values.ToArray();
			_RequestedTracepointUpdates.Clear();
			_TracepointUpdatePending = false;
		}

		OnPropertyChanged(nameof(TracepointUpdatePending));
		// The merged flags map as follows: forceUpdate becomes forceRecreate, replaceAll becomes
		// forceHaltCycle, and immediately becomes throwOnError.
		ApplyTracepointUpdates(tracepoints, forceUpdate, replaceAll, immediately);
	}

	/// <summary>
	/// Applies the merged tracepoints under _AccessLock. On the first pass it starts tracing and
	/// obtains the trace file from the cache. When session flag d is set, the start is deferred
	/// until after the bindings are created. It returns without starting if nothing is enabled and
	/// no halt cycle is forced.
	/// </summary>
	void ApplyTracepointUpdates(PersistentTracepoint[] tracepoints, bool forceRecreate, bool forceHaltCycle, bool throwOnError)
	{
		bool changed = false;
		bool started = false;
		lock (_AccessLock)
		{
			using (ProgressHandle progress = TraceSymbolManager.h1.l.BeginTrackingProgress("Updating tracepoints...", _ProgressLock, 0))
			using (_Session.g_2())
			{
				try
				{
					bool startAfterUpdate = false;
					if (!_TracingStarted)
					{
						// Tracing stays unstarted, so a later update with an enabled tracepoint
						// can retry.
						if (!tracepoints.Any(t => t.State == TracepointState.Enabled) && !forceHaltCycle)
							return;

						if ((_Session.q_2 & TraceFlags2.d) != 0)
							startAfterUpdate = true;
						else
						{
							_Session.s_2(_LiveMemoryEvaluator, new ProgressReporter(progress));
							_TracingStarted = started = true;
						}

						_Data = _Cache?.GetState() ?? throw new Exception("Failed to create a trace file");
					}

					ITracepointDescriptor[] sources = TraceSymbolManager.c(_SettingsSource, _Options);
					// Descriptors are indexed by DisplayName and looked up by each location's
					// SourceID.
					Dictionary<string, ITracepointDescriptor> sourcesById = sources?.ToOverridingDictionary(s => s.DisplayName, null);

					if (progress != null)
						((IProgressSink)progress).ReportProgress("Updating tracepoints...", null);

					foreach (var tp in tracepoints)
					{
						LiveTracepointEntry entry;
						lock (_TracepointInfos)
							entry = _TracepointInfos.GetOrDefault(tp.Location);

						// Clearing the error does not release bindings, because SetError releases
						// only for a non-null error.
						entry?.SetError(null);
						// The default state marks a removal request. Removing a location that has
						// no entry is skipped.
						if (entry == null && tp.State == default(TracepointState))
							continue;

						try
						{
							if (tp.State != default(TracepointState))
							{
								// When the configuration is unchanged and bindings already exist,
								// only enabling is toggled and no recompile takes place.
								if (entry != null && entry.HasBindings && TraceSettings.AreEqual(tp.Configuration, entry.Configuration) && !forceRecreate)
									entry.SetEnabled(tp.State == TracepointState.Enabled);
								else
								{
									TracepointNode node = (sourcesById.GetOrDefault(tp.Location.SourceID) ?? throw new KeyNotFoundException("Unknown tracepoint source: " + tp.Location.SourceID)).Resolve(tp.Location)
										?? throw new KeyNotFoundException("Unknown tracepoint location: " + tp.Location.LocationID);

									if (entry == null)
									{
										lock (_TracepointInfos)
											_TracepointInfos[tp.Location] = entry = new LiveTracepointEntry(this, tp, node, _Data.s(node.Location, node.Condition, node.Icon, null));
									}

									// A node with no children is itself the single physical
									// location.
									TracepointNode[] physicalNodes = node.Children ?? new[] { node };
									// Disposing the scope commits this pass: it replaces the
									// entry's failures and releases bindings for probes not
									// resolved this time.
									using (var scope = entry.BeginResolve(tp, physicalNodes.Length))
									{
										foreach (var physicalNode in physicalNodes)
										{
											IProbe probe = null;
											try
											{
												probe = physicalNode.o() ?? throw new Exception("Failed to resolve the tracepoint location");
												SymbolRange[] ranges = new SymbolLookup(null, physicalNode.r, tp.Configuration).f1;
												var graph = new CodeLayoutGraph(_Session.n_2);
												ChainNode[] chain = graph.e(ranges, out f1[] rawSources);
												// Compiled sources whose b is null are dropped.
												CompiledSource[] compiledSources = rawSources?.Select(GetCompiledSource).ArrayWhere(s => s.b != null);
												scope.ResolveBinding(physicalNode, probe, ranges, chain, compiledSources);
											}
											catch (Exception ex)
											{
												scope.RecordFailure(physicalNode, probe, ex);
											}
										}
									}

									// The event is raised only when at least one physical
									// tracepoint was stored.
									IStoredPhysicalTracepoint firstPhysical = entry.Handle.Tracepoint?.i1?.FirstOrDefault();
									if (firstPhysical != null)
										TracepointResolved?.Invoke(this, new TracepointResolvedEventArgs(tp.Location, new CachedTracepointInfo(entry.Handle.Tracepoint.u, (int)entry.Handle.Tracepoint.b1, firstPhysical.SourceLocation)));

									changed = true;
								}
							}
							else if (entry?.DisposeBindings() ?? true)
							{
								lock (_TracepointInfos)
								{
									_TracepointInfos.Remove(tp.Location);
									changed = true;
								}
							}
						}
						catch (Exception ex)
						{
							// A placeholder is created from cached info with no builder, so a
							// tracepoint that failed to resolve still appears with its error.
							if (entry == null)
							{
								CachedTracepointInfo cachedInfo = _Cache?.GetTracepointInfo(tp.Location) ?? default(CachedTracepointInfo);
								lock (_TracepointInfos)
									_TracepointInfos[tp.Location] = entry = new LiveTracepointEntry(this, tp, new UnresolvedTracepoint(tp, cachedInfo), null);
								changed = true;
							}

							entry.SetError(ex);
						}
					}

					// Publishes a full snapshot of all handles, not only the changed ones.
					if (changed)
					{
						ILiveTracepoint[] views;
						lock (_TracepointInfos)
							views = _TracepointInfos.Values.ArraySelect(e => e.Handle);
						_Tracepoints.i(views);
					}

					if (startAfterUpdate)
					{
						_Session.s_2(_LiveMemoryEvaluator, new ProgressReporter(progress));
						_TracingStarted = started = true;
					}

					if (started)
						StatusChanged?.Invoke(this, EventArgs.Empty);

					CanRetryStarting = TraceStartPending = false;
				}
				catch (Exception ex) when (!throwOnError)
				{
					progress?.AttachException(ex, null);
					// Retrying is offered only while tracing has never started. When throwOnError
					// is true, the filter lets the exception reach the caller.
					CanRetryStarting = TraceStartPending = !_TracingStarted;
				}
			}
		}
	}

	/// <summary>
	/// Stores the evaluator only from a LiveMemoryContext with a non-null evaluator, but forwards
	/// any context to a session that is ILiveMemoryAware. UpdateTracepoints may wait until this has
	/// been called.
	/// </summary>
	public void SetLiveMemoryEvaluator(IMemoryContext context)
	{
		if (context is LiveMemoryContext liveContext && liveContext.MemoryEvaluator != null)
			_LiveMemoryEvaluator = liveContext.MemoryEvaluator;

		(_Session as ILiveMemoryAware)?.d_4(context);
	}

	public SessionStatistics GetSessionStatistics() => _Session?.d_2() ?? default(SessionStatistics);

	/// <summary>
	/// Unlike GetSessionStatistics, this and ResetSession dereference _Session without a null
	/// check, so they need an open session.
	/// </summary>
	public SessionConfiguration GetSessionConfiguration() => _Session.k_2();

	public void ResetSession() => _Session.p_2();

	void AsyncTracepointUpdate() => UpdateTracepoints(false);

	/// <summary>
	/// A null path is cached under the empty string, and each path is loaded only once.
	/// </summary>
	CompiledSource GetCompiledSource(f1 source) => new CompiledSource(source.b, _SourceFiles.GetOrInsert(source.a ?? "", LoadSourceFile));

	SourceFile LoadSourceFile(string path) => _Session.f_2(path);

	/// <summary>
	/// Holds the state of one logical tracepoint: one binding and at most one failure per probe.
	/// _ErrorVersion is bumped on each change to the failures, so the view can reuse its aggregated
	/// exception.
	/// </summary>
	private class LiveTracepointEntry
	{
		int _EventCount;
		DateTime _LastEventTime;
		readonly TracepointController _Controller;
		PersistentTracepoint _Tracepoint;
		readonly TracepointNode _Node;
		readonly ProgramBuilder _Builder;
		int _ErrorVersion;
		Exception _Error;
		int _PhysicalCount;
		public readonly LiveTracepointView Handle;

		readonly Dictionary<IProbe, PhysicalBinding> _Bindings = new Dictionary<IProbe, PhysicalBinding>();
		readonly Dictionary<IProbe, Exception> _Failures = new Dictionary<IProbe, Exception>();

		/// <summary>
		/// Called from PhysicalBinding.WriteRecords for every batch of records.
		/// </summary>
		void OnEvent()
		{
			_EventCount++;
			_LastEventTime = DateTime.Now;
		}

		public TraceSettings[] Configuration => _Tracepoint.Configuration;

		public LiveTracepointEntry(TracepointController controller, PersistentTracepoint tracepoint, TracepointNode node, ProgramBuilder builder)
		{
			_Controller = controller;
			_Tracepoint = tracepoint;
			_Node = node;
			_Builder = builder;
			Handle = new LiveTracepointView(this);
			// The builder is null for unresolved placeholders, so no handle is registered for
			// them.
			builder?.a_2(Handle);
		}

		internal PersistentTracepoint GetTracepoint() => _Tracepoint;

		public bool HasBindings
		{
			get
			{
				lock (_Bindings)
					return _Bindings.Count > 0;
			}
		}

		/// <summary>
		/// A non-null error releases every binding, while null only clears the stored error.
		/// </summary>
		public void SetError(Exception error)
		{
			_Error = error;
			if (error != null && _Bindings.Count > 0)
			{
				foreach (var binding in _Bindings.ToArray())
					ReleaseBinding(binding);
			}
		}

		KeyValuePair<IProbe, PhysicalBinding>[] GetBindings()
		{
			lock (_Bindings)
				return _Bindings.ToArray();
		}

		/// <summary>
		/// Returns false when any release threw, because a failed release leaves its binding in
		/// place.
		/// </summary>
		public bool DisposeBindings()
		{
			foreach (var binding in GetBindings())
				ReleaseBinding(binding);
			return GetBindings().Length == 0;
		}

		/// <summary>
		/// A binding is removed only after Release succeeds. On failure it stays, and the exception
		/// is recorded for its probe.
		/// </summary>
		void ReleaseBinding(KeyValuePair<IProbe, PhysicalBinding> binding)
		{
			try
			{
				binding.Value.Release();
				_Bindings.Remove(binding.Key);
			}
			catch (Exception ex)
			{
				lock (_Failures)
					_Failures[binding.Key] = ex;
				_ErrorVersion++;
			}
		}

		/// <summary>
		/// A successful toggle clears any earlier failure for that probe. The persisted state is
		/// updated even when some toggles fail.
		/// </summary>
		public void SetEnabled(bool enabled)
		{
			foreach (var binding in GetBindings())
			{
				try
				{
					binding.Value.SetActive(enabled);
					lock (_Failures)
					{
						if (_Failures.ContainsKey(binding.Key))
						{
							_Failures.Remove(binding.Key);
							_ErrorVersion++;
						}
					}
				}
				catch (Exception ex)
				{
					lock (_Failures)
						_Failures[binding.Key] = ex;
					_ErrorVersion++;
				}
			}

			_Tracepoint.State = enabled ? TracepointState.Enabled : TracepointState.Disabled;
		}

		public BindingScope BeginResolve(PersistentTracepoint tracepoint, int physicalCount) => new BindingScope(this, tracepoint, physicalCount);

		/// <summary>
		/// Ties one probe to a compiled trace program and its allocated program area, and receives
		/// that probe's records.
		/// </summary>
		public class PhysicalBinding : ActivationRequest
		{
			readonly LiveTracepointEntry _Entry;
			readonly IProbe _Probe;
			readonly TraceProgram _Program;
			readonly CompiledSource[] _Sources;
			bool _Cancelled;
			internal ProgramSubscription subscription;

			public IActivatable ProgramHandle { get; set; }

			public PhysicalBinding(LiveTracepointEntry entry, IProbe probe, TraceProgram program, CompiledSource[] sources)
			{
				_Entry = entry;
				_Probe = probe;
				_Program = program;
				_Sources = sources;
			}

			static BinaryTagReader ToReader(RawRecord record) => new BinaryTagReader(record.e, record.a, record.b);

			/// <summary>
			/// Passes the raw records first, then one block per compiled source, in source order.
			/// Each block is forced to OutputSize: with OutputSize 8, a 5-byte result gets 3 zero
			/// bytes and a null result becomes 8 zeros.
			/// </summary>
			public void WriteRecords(RawRecord[] records)
			{
				_Entry.OnEvent();
				BinaryTagReader[] readers = records?.ArraySelect(ToReader);
				List<BinaryTagReader> allReaders = null;
				foreach (var source in _Sources.EnsureNotNull())
				{
					byte[] data = source.b.PostprocessTraceData(records, source.a) ?? new byte[0];
					if (data.Length != source.b.OutputSize)
						Array.Resize(ref data, source.b.OutputSize);

					if (allReaders == null)
						allReaders = new List<BinaryTagReader>(readers);
					allReaders.Add(new BinaryTagReader(data, 0, data.Length));
				}

				lock (_Entry._Controller._PerUploadLock)
					((ITraceWriter)_Program).l(allReaders?.ToArray() ?? readers, default(TraceWriteOptions));
			}

			/// <summary>
			/// Refreshes the program handle first, then frees the program area subscription.
			/// </summary>
			internal void Release()
			{
				ProgramHandle?.Refresh();
				ActionDisposable.DisposeAndClear(ref subscription);
			}

			internal void SetActive(bool active)
			{
				var handle = ProgramHandle;
				if (handle != null)
					handle.IsEnabled = active;
			}

			/// <summary>
			/// Used on replaced or abandoned bindings. It frees the subscription but not the
			/// handle, and later errors are ignored.
			/// </summary>
			public void Cancel()
			{
				_Cancelled = true;
				ActionDisposable.DisposeAndClear(ref subscription);
			}

			public void RecordError(Exception error)
			{
				if (_Cancelled || error == null)
					return;

				lock (_Entry._Failures)
					_Entry._Failures[_Probe] = error;
				_Entry._ErrorVersion++;
			}
		}

		/// <summary>
		/// Aggregates per-probe failures into a message such as "2/3 physical tracepoints failed:"
		/// followed by each probe's innermost message. The first failure becomes the inner
		/// exception, so at least one failure is required.
		/// </summary>
		private class PhysicalTracepointsException : Exception
		{
			public readonly KeyValuePair<IProbe, Exception>[] Failures;
			public int FailedCount;
			public readonly int TotalCount;

			public PhysicalTracepointsException(KeyValuePair<IProbe, Exception>[] failures, int physicalCount, int errorVersion)
				: base($"{failures.Length}/{physicalCount} physical tracepoints failed:\r\n" + string.Join("\r\n", failures.ArraySelect(f => $"{f.Key}: {Dialogs2.GetInnermostException(f.Value).Message}")), failures[0].Value)
			{
				Failures = failures;
				FailedCount = physicalCount;
				// TotalCount stores the errorVersion argument, which LiveTracepointView compares
				// to decide whether its cached instance is still current.
				TotalCount = errorVersion;
			}
		}

		public class LiveTracepointView : ILiveTracepoint, ILiveTracepointInfo
		{
			readonly LiveTracepointEntry _Entry;
			PhysicalTracepointsException _CachedError;
			CachedTracepointView _CachedView;

			public LiveTracepointView(LiveTracepointEntry entry)
			{
				_Entry = entry;
			}

			/// <summary>
			/// Returns the builder when the tracepoint is resolved, and otherwise a cached view
			/// that is created once.
			/// </summary>
			public TracepointGroup Tracepoint
			{
				get
				{
					if (_Entry._Builder != null)
						return _Entry._Builder;
					return _CachedView ?? (_CachedView = new CachedTracepointView(_Entry._Tracepoint, _Entry._Node, this));
				}
			}

			/// <summary>
			/// An entry-level error comes first. A single failure with a single binding is returned
			/// as it is. Otherwise one aggregated exception is built and reused until _ErrorVersion
			/// changes.
			/// </summary>
			public Exception Error
			{
				get
				{
					var error = _Entry._Error;
					if (error != null)
						return error;

					int bindingCount;
					KeyValuePair<IProbe, Exception>[] failures;
					lock (_Entry._Bindings)
						bindingCount = _Entry._Bindings.Count;
					lock (_Entry._Failures)
						failures = _Entry._Failures.ToArray();

					if (failures.Length == 0)
						return null;
					if (failures.Length == 1 && bindingCount == 1)
						return failures[0].Value;

					int version = _Entry._ErrorVersion;
					if (_CachedError?.TotalCount == version)
						return _CachedError;
					return _CachedError = new PhysicalTracepointsException(failures, _Entry._PhysicalCount, version);
				}
			}

			public TracepointState CurrentState => _Entry._Tracepoint.State;

			public ITracepointInfo Location => _Entry._Node;

			public int EventCount => _Entry._EventCount;

			public DateTime LastEventTime => _Entry._LastEventTime;

			public string UserFriendlyName => Tracepoint?.u;
		}

		private struct PendingFailure
		{
			public readonly TracepointNode source;
			public readonly IProbe location;
			public readonly Exception error;

			public PendingFailure(TracepointNode source, IProbe location, Exception error)
			{
				this.source = source;
				this.location = location;
				this.error = error;
			}
		}

		/// <summary>
		/// Collects the outcome of one resolution pass. Dispose must run after every physical node
		/// has been processed.
		/// </summary>
		public class BindingScope : IDisposable
		{
			readonly LiveTracepointEntry _Entry;
			readonly PersistentTracepoint _Tracepoint;
			readonly int _PhysicalCount;
			readonly HashSet<IProbe> _ResolvedProbes = new HashSet<IProbe>();
			readonly List<PendingFailure> _PendingFailures = new List<PendingFailure>();

			public BindingScope(LiveTracepointEntry entry, PersistentTracepoint tracepoint, int physicalCount)
			{
				_Entry = entry;
				_Tracepoint = tracepoint;
				_PhysicalCount = physicalCount;
			}

			public void RecordFailure(TracepointNode node, IProbe probe, Exception error)
			{
				_PendingFailures.Add(new PendingFailure(node, probe, error));
			}

			/// <summary>
			/// Failures whose probe is null, meaning the probe itself could not be obtained, are
			/// dropped here. Bindings for probes missing from this pass are released last.
			/// </summary>
			public void Dispose()
			{
				_Entry._Tracepoint = _Tracepoint;
				lock (_Entry._Failures)
				{
					_Entry._Failures.Clear();
					foreach (var failure in _PendingFailures)
					{
						if (failure.location != null)
							_Entry._Failures[failure.location] = failure.error;
					}
				}

				_Entry._ErrorVersion++;
				_Entry._PhysicalCount = _PhysicalCount;
				foreach (var binding in _Entry.GetBindings())
				{
					if (!_ResolvedProbes.Contains(binding.Key))
						_Entry.ReleaseBinding(binding);
				}
			}

			/// <summary>
			/// Compiles once at address 0 to learn the size, then allocates program area and
			/// compiles again with the subscription's e in place of 0. The result must not exceed
			/// the subscription's b. An existing program handle for the probe is reused with the
			/// new state; otherwise a new one is created. The previous binding is cancelled last.
			/// </summary>
			public void ResolveBinding(TracepointNode node, IProbe resolvedLoc, SymbolRange[] ranges, ChainNode[] chain, CompiledSource[] sources)
			{
				// The probe is recorded before anything can throw, so a failed recompile keeps the
				// old binding instead of letting Dispose release it.
				_ResolvedProbes.Add(resolvedLoc ?? throw new ArgumentNullException(nameof(resolvedLoc)));

				PhysicalBinding previous;
				lock (_Entry._Bindings)
					previous = _Entry._Bindings.GetOrDefault(resolvedLoc);

				int counter = 0;
				SourceLine line = node == null ? default(SourceLine) : node.Kind;
				// Sources are passed in reverse order, with one counter threaded by reference
				// through each c call.
				TraceProgram program = _Entry._Builder.b_2(line, new TraceSettingsValue(_Tracepoint.Configuration), new TraceSchema(ranges), sources?.Reverse().ArraySelect(s => s.c(ref counter)));
				var binding = new PhysicalBinding(_Entry, resolvedLoc, program, sources);

				ActivationState state = _Entry._Controller._Compiler.a_2(chain, 0ul);
				if (state?.e == null)
					throw new Exception("Failed to compile the trace program");

				TraceProgramArea area = _Entry._Controller._Session.o_2;
				if (area != null)
				{
					binding.subscription = area.a(state.e.Length) ?? throw new Exception($"Failed to allocate {state.e.Length} bytes of trace program area. Consider increasing its size.");
					try
					{
						state = _Entry._Controller._Compiler.a_2(chain, binding.subscription.e);
						if (state?.e == null)
							throw new Exception("Failed to compile the relocated trace program");
						if (state.e.Length > binding.subscription.b)
							throw new Exception("Relocated trace program is bigger than the original trace program");
						binding.subscription.a(state.e);
					}
					catch
					{
						binding.Cancel();
						throw;
					}
				}

				IActivatable previousHandle = previous?.ProgramHandle;
				if (previousHandle != null)
				{
					previousHandle.Attach(state, binding);
					previousHandle.IsEnabled = _Tracepoint.State == TracepointState.Enabled;
					binding.ProgramHandle = previousHandle;
					// The handle moves to the new binding, so cancelling the previous binding
					// below does not touch it.
					previous.ProgramHandle = null;
				}
				else
				{
					// Flag b is always set, and flag a is added only for enabled tracepoints.
					BindingOptions options = BindingOptions.b;
					if (_Tracepoint.State == TracepointState.Enabled)
						options |= BindingOptions.a;
					binding.ProgramHandle = _Entry._Controller._Session.b_4(resolvedLoc, options, state, binding, $"{node} @{node.Kind}");
				}

				lock (_Entry._Bindings)
					_Entry._Bindings[resolvedLoc] = binding;

				previous?.Cancel();
			}
		}
	}

	private struct EventSample
	{
		public DateTime Timestamp;
		public long Bytes;

		public EventSample(DateTime timestamp, long bytes)
		{
			Timestamp = timestamp;
			Bytes = bytes;
		}

		public TimeSpan Age => DateTime.Now - Timestamp;
	}

	/// <summary>
	/// ReplaceAll carries the forceDeviceHaltCycle argument of QueueTracepointUpdate.
	/// </summary>
	private class TracepointUpdate
	{
		public readonly PersistentTracepoint[] Tracepoints2;
		public readonly bool ReplaceAll;
		public bool ForceUpdate;

		public TracepointUpdate(PersistentTracepoint[] tracepoints, bool replaceAll)
		{
			Tracepoints2 = tracepoints;
			ReplaceAll = replaceAll;
		}
	}

	/// <summary>
	/// Adapts a progress handle to the session's reporter. With a null handle, cancellation reads
	/// false and reports are dropped.
	/// </summary>
	private class ProgressReporter : IProgressReporter2
	{
		readonly ProgressHandle _Handle;

		public ProgressReporter(ProgressHandle handle)
		{
			_Handle = handle;
		}

		public bool CancelRequested => _Handle?.AbortRequested ?? false;

		public void ReportProgress2(string text, double? progress = null)
		{
			((IProgressSink)_Handle)?.ReportProgress(text, progress);
		}
	}

	public class TracepointResolvedEventArgs : EventArgs
	{
		public readonly PersistentTracepointLocation Location2;
		public readonly CachedTracepointInfo Info;

		public TracepointResolvedEventArgs(PersistentTracepointLocation location, CachedTracepointInfo info)
		{
			Location2 = location;
			Info = info;
		}
	}

	/// <summary>
	/// A placeholder built from cached info for a tracepoint that could not be resolved. Its o
	/// method throws, so it can never be bound.
	/// </summary>
	private class UnresolvedTracepoint : TracepointNode, ITracepointInfo
	{
		PersistentTracepoint _Tracepoint;
		readonly CachedTracepointInfo _CachedInfo;

		public UnresolvedTracepoint(PersistentTracepoint tracepoint, CachedTracepointInfo cachedInfo)
		{
			_Tracepoint = tracepoint;
			_CachedInfo = cachedInfo;
		}

		public TracepointTypeIcon Icon
		{
			get
			{
				// A missing cached name means no usable cached info, so the icon is Unknown.
				if (_CachedInfo.UserFriendlyName == null)
					return TracepointTypeIcon.Unknown;
				return (TracepointTypeIcon)_CachedInfo.Icon;
			}
		}

		public string Condition => _CachedInfo.UserFriendlyName ?? _Tracepoint.Location.ToString();

		public PersistentTracepointLocation Location => _Tracepoint.Location;

		public ITraceableDataItem[] r => new ITraceableDataItem[0];

		public SourceLine Kind => new SourceLine(_CachedInfo.FileName, _CachedInfo.Line);

		public TracepointNode[] Children => null;

		public IModule n => null;

		public string Description => $"The '{_Tracepoint.Location}' could not be resolved";

		public IProbe o()
		{
			throw new NotSupportedException(Description);
		}
	}
}
