// Host stand-in: the IDE's UI thread lock of the host program, held while language services are
// registered. This host serializes the holders with a process-wide monitor.
using System;
using System.Threading;

public sealed class UIThreadLock : IDisposable
{
	static readonly object _Lock = new object();
	bool _Held;

	public UIThreadLock()
	{
		Monitor.Enter(_Lock, ref _Held);
	}

	public void Dispose()
	{
		if (_Held)
		{
			_Held = false;
			Monitor.Exit(_Lock);
		}
	}
}
