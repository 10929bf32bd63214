/*
 * Runs queued delegates one at a time on a background thread that is created only when needed.
 * Enqueue adds work under the lock and starts a thread if none is running. That thread dequeues
 * items under the lock but runs each outside it, then exits once the queue is empty or shutdown is
 * flagged. Shutdown sets the flag, waits up to the timeout for the thread, then aborts it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public class OnDemandWorker : IDisposable
{
	private Thread workerThread;
	private bool shuttingDown;
	private readonly string threadName;
	protected Queue<ThreadStart> pendingWork = new Queue<ThreadStart>();
	protected object syncLock = new object();

	public OnDemandWorker( string name = null)
	{
		this.threadName = name;
	}

	protected virtual void ThreadBody()
	{
		while(true)
		{
			ThreadStart wi;

			lock(this.syncLock)
			{
				// The thread clears this field under the same lock Enqueue checks, so an item
				// added after the queue empties starts a fresh thread rather than sitting
				// unprocessed.
				if(this.pendingWork.Count == 0 || this.shuttingDown) { this.workerThread = null; break; }
				wi = this.pendingWork.Dequeue();
			}

			if(wi != null) wi();
		}
	}

	public void Enqueue(ThreadStart workItem)
	{
		if(workItem == null) throw new ArgumentException("workItem");

		lock(this.syncLock)
		{
			if(this.shuttingDown) throw new InvalidOperationException("The on-demand worker thread object is being shut down");

			this.pendingWork.Enqueue(workItem);

			if(this.workerThread == null)
			{
				this.workerThread = new Thread(this.ThreadBody);
				this.workerThread.Start();
			}
		}
	}

	public void Shutdown( int timeout = 500 )
	{
		Thread ti;

		lock(this.syncLock)
		{
			this.shuttingDown = true;
			ti = this.workerThread;
		}

		if( ti != null && !ti.Join( timeout ))
			ti.Abort();
	}

	public void AbortWorker()
	{
		lock(this.syncLock) { if(this.workerThread != null) this.workerThread.Abort(); }
	}

	public void Dispose()
	{
		this.Shutdown();
	}
}
