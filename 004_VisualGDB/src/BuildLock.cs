using System;
using System.IO;
using System.Threading;

/// <summary>
/// A lock on a directory or file of a build that several builds can reach at once (a Vitis
/// platform that several apps' projects regenerate, a library's build directory that each app
/// that links it builds): a system-wide mutex named after the full path, so builds in other
/// processes wait too. Disposing it releases the lock.
/// </summary>
internal sealed class BuildLock : IDisposable
{
	readonly Mutex _Mutex;

	BuildLock(Mutex mutex)
	{
		_Mutex = mutex;
	}

	/// <summary>
	/// Waits until no other build holds the path. With a stop event, a stop while waiting throws
	/// OperationCanceledException; waiting is reported through report (when given) once it takes
	/// longer than a moment.
	/// </summary>
	public static BuildLock Acquire(string path, WaitHandle stopEvent = null, Action<string> report = null)
	{
		string key = Path.GetFullPath(path).TrimEnd('\\', '/').ToLowerInvariant();
		uint hash = 2166136261;
		foreach (char c in key)
			hash = (hash ^ c) * 16777619;
		var mutex = new Mutex(false, "BuildLock-" + hash.ToString("x8"));
		try
		{
			if (!Wait(mutex, stopEvent, 500))
			{
				report?.Invoke("Waiting for another build of " + path + " to finish...");
				if (!Wait(mutex, stopEvent, Timeout.Infinite))
					throw new OperationCanceledException();
			}
		}
		catch
		{
			mutex.Dispose();
			throw;
		}
		return new BuildLock(mutex);
	}

	static bool Wait(Mutex mutex, WaitHandle stopEvent, int timeout)
	{
		try
		{
			if (stopEvent == null)
				return mutex.WaitOne(timeout);
			return WaitHandle.WaitAny(new[] { mutex, stopEvent }, timeout) == 0;
		}
		catch (AbandonedMutexException)
		{
			// A build that ended without releasing the lock leaves it to the next one.
			return true;
		}
	}

	public void Dispose()
	{
		_Mutex.ReleaseMutex();
		_Mutex.Dispose();
	}
}
