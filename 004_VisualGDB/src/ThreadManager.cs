using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// The RTOS threads that the embedded profiler framework reports (RealTimeWatchBackend's thread
/// watches): the thread list that the target last sent, and for each thread the intervals it ran
/// in (from one switch to the next). Part of the profiler framework's host side (see
/// ProfilerContext): nothing makes one while no framework context exists.
/// </summary>
internal class ThreadManager
{
	class ThreadWatch : ExpressionDataProviderBase
	{
		public ThreadWatch(string name) : base(name)
		{
			Label = "Thread activity";
		}
	}

	readonly ProfilerContext _Context;
	readonly Dictionary<uint, string> _Names = new Dictionary<uint, string>();
	readonly Dictionary<string, ThreadWatch> _Watches = new Dictionary<string, ThreadWatch>();
	uint? _RunningThread;
	ulong _LastSwitchTime;

	/// <summary>
	/// The period that CPU utilization is measured over, in ticks.
	/// </summary>
	public ulong UtilizationMeasuringPeriod;

	public ThreadManager(ProfilerContext context)
	{
		_Context = context;
	}

	/// <summary>
	/// The target sent a new thread list (at the given time): the watches of the threads go on.
	/// </summary>
	public void ResetThreads(KeyValuePair<uint, string>[] threads, ulong time)
	{
		lock (_Names)
		{
			_Names.Clear();
			foreach (var thread in threads ?? new KeyValuePair<uint, string>[0])
				_Names[thread.Key] = thread.Value;
			_RunningThread = null;
			_LastSwitchTime = time;
		}
	}

	/// <summary>
	/// The thread started running at the given time: the one that ran before gets its interval.
	/// </summary>
	public void OnThreadSwitched(uint thread, ulong time)
	{
		ThreadWatch previous = null;
		ulong start;
		lock (_Names)
		{
			if (_RunningThread.HasValue && _Names.TryGetValue(_RunningThread.Value, out var name))
				_Watches.TryGetValue(name, out previous);
			start = _LastSwitchTime;
			_RunningThread = thread;
			_LastSwitchTime = time;
		}
		if (previous != null && time > start)
			previous.AddRecord(new ResourceOccupancyRecord { Start = start, Length = time - start });
	}

	/// <summary>
	/// The watch of the named thread; null for a thread that the target has not reported.
	/// </summary>
	public IRealtimeDataProvider FindThreadWatch(string name)
	{
		lock (_Names)
		{
			if (name == null || !_Names.ContainsValue(name))
				return null;
			if (!_Watches.TryGetValue(name, out var watch))
				_Watches[name] = watch = new ThreadWatch(name);
			return watch;
		}
	}

	/// <summary>
	/// The reported threads as saved watches; with all set, every thread, else only those that
	/// were watched.
	/// </summary>
	public SavedRealTimeWatch[] GetThreadWatches(bool all)
	{
		lock (_Names)
			return _Names.Values.Where(n => all || _Watches.ContainsKey(n)).Distinct()
				.Select(n => new SavedRealTimeWatch { Request = new RealtimeWatchRequest.ByThreadName { Name = n } }).ToArray();
	}

	public bool TryGetThreadName(uint thread, out string name)
	{
		lock (_Names)
			return _Names.TryGetValue(thread, out name);
	}
}
