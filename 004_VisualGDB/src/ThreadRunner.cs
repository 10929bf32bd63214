using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

/// <summary>
/// A component with one background thread that runs the methods handed to it one at a time, in
/// order, so that slow work (a bell sound, a remote resize, handing input to a session) does not
/// hold up the window that raised it.
/// </summary>
public class ThreadRunner : Component
{
	readonly Queue<ThreadStart> _Queue = new Queue<ThreadStart>();
	readonly Thread _Thread;
	bool _Disposed;

	public ThreadRunner()
	{
		_Thread = new Thread(Run) { IsBackground = true, Name = "ThreadRunner" };
		_Thread.Start();
	}

	public ThreadRunner(IContainer container)
		: this()
	{
		container.Add(this);
	}

	/// <summary>
	/// Queues the method and returns at once. A method that throws is dropped, and so is one
	/// handed in after the runner was disposed.
	/// </summary>
	public void BeginInvoke(ThreadStart method)
	{
		Enqueue(method);
	}

	bool Enqueue(ThreadStart method)
	{
		lock (_Queue)
		{
			if (_Disposed)
				return false;
			_Queue.Enqueue(method);
			Monitor.Pulse(_Queue);
			return true;
		}
	}

	/// <summary>
	/// Runs the method on the runner's thread after what is queued before it and waits until it
	/// has finished; its exception is thrown here. Called on the runner's own thread, it runs at once.
	/// </summary>
	public void Invoke(ThreadStart method)
	{
		if (Thread.CurrentThread == _Thread)
		{
			method();
			return;
		}

		Exception error = null;
		using (ManualResetEvent done = new ManualResetEvent(false))
		{
			bool queued = Enqueue(delegate
			{
				try
				{
					method();
				}
				catch (Exception ex)
				{
					error = ex;
				}
				finally
				{
					done.Set();
				}
			});
			if (queued)
				done.WaitOne();
		}
		if (error != null)
			throw error;
	}

	/// <summary>
	/// Hands the action to the runner, or runs it here when there is none.
	/// </summary>
	public static void Post(ThreadRunner runner, Action action)
	{
		if (runner == null)
			action();
		else
			runner.BeginInvoke(new ThreadStart(action));
	}

	void Run()
	{
		for (;;)
		{
			ThreadStart method;
			lock (_Queue)
			{
				while (_Queue.Count == 0 && !_Disposed)
					Monitor.Wait(_Queue);
				if (_Queue.Count == 0)
					return;
				method = _Queue.Dequeue();
			}
			try
			{
				method();
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Takes no more methods; those already queued still run, then the thread ends.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		lock (_Queue)
		{
			_Disposed = true;
			Monitor.Pulse(_Queue);
		}
		base.Dispose(disposing);
	}
}
