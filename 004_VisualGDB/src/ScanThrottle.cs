using System;
using System.Threading;

/// <summary>
/// Runs a callback on the dispatcher for a burst of changes: once the changes stop for an
/// interval, or at the latest after maxDelays intervals of changes that keep coming, so a steady
/// stream still shows up.
/// </summary>
public class ScanThrottle
{
	readonly UiDispatcher _Dispatcher;
	readonly int _IntervalMs;
	readonly int _MaxDelays;
	readonly Action _Callback;
	readonly Timer _Timer;
	bool _Pending;
	int _Delays;

	public ScanThrottle(UiDispatcher dispatcher, int intervalMs, int maxDelays, Action callback)
	{
		_Dispatcher = dispatcher;
		_IntervalMs = intervalMs;
		_MaxDelays = maxDelays;
		_Callback = callback;
		_Timer = new Timer(OnTimer);
	}

	/// <summary>
	/// Notes a change. With <paramref name="immediately"/> (the last change of a run) the callback
	/// is queued at once; otherwise it runs after the interval.
	/// </summary>
	public void KickOff(bool immediately)
	{
		lock (_Timer)
		{
			if (immediately)
			{
				_Pending = false;
				_Delays = 0;
				_Timer.Change(Timeout.Infinite, Timeout.Infinite);
			}
			else
			{
				// A change that comes while a run is waiting postpones it by one interval, up to
				// maxDelays times.
				if (_Pending && ++_Delays >= _MaxDelays)
					return;
				if (!_Pending)
					_Delays = 0;
				_Pending = true;
				_Timer.Change(_IntervalMs, Timeout.Infinite);
				return;
			}
		}
		Run();
	}

	void OnTimer(object state)
	{
		lock (_Timer)
		{
			if (!_Pending)
				return;
			_Pending = false;
		}
		Run();
	}

	void Run()
	{
		if (_Dispatcher == null)
			_Callback();
		else
			_Dispatcher.InvokeAsync(_Callback);
	}
}
