/*
 * Detects when the thread that created the watchdog stops processing its timer messages, and shows
 * a stack trace of that thread. A WinForms timer created on that thread replaces _lastActivityTime
 * every 5 seconds. A separate STA thread polls at a quarter of the configured timeout, clamped to
 * 100–1000 ms. On the second and each later consecutive poll where the elapsed time exceeds the
 * timeout, it samples the thread's stack and shows a modal report. Dispose stops the timer and
 * signals the report thread to exit.
 */
using System;
using System.Threading;
using System.Diagnostics;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;

class DeadlockWatchdog : IDisposable, IDeadlockInfoProvider
{
	/// <summary>
	/// Replaced on each tick, so its elapsed milliseconds show how long the creating thread has
	/// gone without running the timer.
	/// </summary>
	Bearing _lastActivityTime = new Bearing();
	public Bearing LastActivityTime => _lastActivityTime;
	System.Windows.Forms.Timer _checkTimer;		
	Thread _reportThread;
	ManualResetEvent _terminationEvent = new ManualResetEvent(false);
	/// <summary>
	/// The thread whose stack is sampled. Timer ticks also run here, because a WinForms timer fires
	/// through the message loop of the thread that created it.
	/// </summary>
	readonly Thread _vsThread;

	public DeadlockWatchdog()
	{
		_vsThread = Thread.CurrentThread;
		_checkTimer = new System.Windows.Forms.Timer();
		_checkTimer.Interval = 5000;
		_checkTimer.Tick += _checkTimer_Tick;
		_checkTimer.Enabled = true;

		_reportThread = new Thread(ReportThreadProc) { ApartmentState = ApartmentState.STA };
		_reportThread.Start();			            
    }

	/// <summary>
	/// Suspends the thread, captures its stack, then resumes it. Any failure yields null, and a
	/// failed resume also discards a captured trace.
	/// </summary>
	private static StackTrace GetThreadStackTrace(Thread thread)
	{
		StackTrace result = null;
		try
		{
			thread.Suspend();
			try
			{
				try
				{
					result = new StackTrace(thread, false);
				}
				catch
				{
				}
			}
			finally
			{
				try
				{
					thread.Resume();
				}
				catch
				{
					result = null;
				}
			}
		}
		catch
		{
		}
		return result;
	}

    void _checkTimer_Tick(object sender, EventArgs e)
	{
		_lastActivityTime = new Bearing();
    }

	private void ReportThreadProc()
	{
		int lastReportID = 0;
		// Example: a timeout of 8000 gives 2000, clamped to 1000 ms. A timeout of 0 gives 100 ms,
		// and the check below then skips the poll.
		while(!_terminationEvent.WaitOne(Math.Max(100, Math.Min(1000, ExtensibilityHelper.Host.GetSettings().Common.Other.DeadlockCheckTimeout/4))))
		{
			if (ExtensibilityHelper.Host.GetSettings().Common.Other.DeadlockCheckTimeout == 0)
				continue;
				
			if(_lastActivityTime.GetElapsedMilliseconds() > ExtensibilityHelper.Host.GetSettings().Common.Other.DeadlockCheckTimeout)
			{
				lastReportID++;
				// The counter is not reset after a report, so every further overdue poll reports
				// again until a tick arrives.
				if(lastReportID >= 2)
				{
					var stackTrace = GetUpdatedStackTrace();
					// With the ignore setting on, a report is shown only if some frame's assembly
					// lies in this assembly's directory.
					if (stackTrace != null && (ExtensibilityHelper.Host.GetSettings().Common.Other.IgnoreDeadlocksWithNoDravidorFrames == false || SatisfiesPrefixCheck(stackTrace)))
						using (var controller = new DeadlockReportWindow.Controller(stackTrace, this))
						{
							ExtensibilityHelper.ShowWindowModal(new DeadlockReportWindow() { DataContext = controller });
						}
				}
			}
			else
				lastReportID = 0;
		}
		_terminationEvent.Dispose();
	}

	private bool SatisfiesPrefixCheck(StackTrace stackTrace)
	{
		try
		{
			var dravidorDlls = System.IO.Path.GetDirectoryName(typeof(DeadlockWatchdog).Assembly.Location);

			for (int i = 0; i < stackTrace.FrameCount; i++)
			{
				var method = stackTrace.GetFrame(i).GetMethod();
				if (method == null)
					continue;

				// A frame without a declaring type throws here and is handled by the catch below.
				var loc = method.DeclaringType.Assembly.Location;
				if (loc.StartsWith(dravidorDlls, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}
			return false;
		}
		catch
		{
			//Do not suppress the possibly real deadlocks in case of any error.
			return true;
		}
	}

	/// <summary>
	/// The event is not disposed here; the report thread disposes it after its wait loop sees the
	/// signal.
	/// </summary>
	public void Dispose()
	{
		_checkTimer.Enabled = false;
		_checkTimer.Tick -= _checkTimer_Tick;
		_checkTimer.Dispose();
		_terminationEvent.Set();
	}

	/// <summary>
	/// Tries up to 10 times, 100 ms apart, and returns null if every attempt fails.
	/// </summary>
	public StackTrace GetUpdatedStackTrace()
	{
		StackTrace result = null;
		for(int i=0;i<10; i++)
		{
			result = GetThreadStackTrace(_vsThread);
			if (result != null)
				break;
			Thread.Sleep(100);
		}
		return result;
	}
}
