using System;
using System.Collections.Generic;
using System.Threading;

namespace DravidorWindowsIntegration
{
	/// <summary>
	/// A background thread that runs queued actions one at a time, in order, so that slow remote
	/// requests (such as a terminal resize) do not hold up the window. A failing action is dropped.
	/// </summary>
	public class Worker : IDisposable
	{
		readonly Queue<Action> _Queue = new Queue<Action>();
		readonly Thread _Thread;
		bool _Disposed;

		public Worker()
		{
			_Thread = new Thread(Run) { IsBackground = true, Name = "Worker" };
			_Thread.Start();
		}

		/// <summary>
		/// Queues the action and returns at once.
		/// </summary>
		public void Invoke(Action action)
		{
			lock (_Queue)
			{
				if (_Disposed)
					return;
				_Queue.Enqueue(action);
				Monitor.Pulse(_Queue);
			}
		}

		void Run()
		{
			for (;;)
			{
				Action action;
				lock (_Queue)
				{
					while (_Queue.Count == 0 && !_Disposed)
						Monitor.Wait(_Queue);
					if (_Disposed)
						return;
					action = _Queue.Dequeue();
				}
				try
				{
					action();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Actions not started yet are dropped.
		/// </summary>
		public void Dispose()
		{
			lock (_Queue)
			{
				_Disposed = true;
				_Queue.Clear();
				Monitor.Pulse(_Queue);
			}
		}
	}
}
