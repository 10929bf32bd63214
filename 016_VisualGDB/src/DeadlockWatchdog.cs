/*
 * Detects when the UI thread stops processing messages and shows a report with that thread's
 * stack. A WinForms timer, created on the constructing thread, replaces the activity timer with a
 * fresh one every 5 seconds, and it can only do so while that thread pumps messages. A separate
 * STA thread polls the elapsed time against the configured timeout. After two consecutive overdue
 * polls, it suspends the UI thread, captures its stack and shows a modal report. Dispose stops the
 * timer and signals the monitor loop, which then disposes the signal itself.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.VSPackage;
using System.Runtime.Remoting;

class DeadlockWatchdog : IDeadlockInfoProvider, IDisposable
{
	System.Windows.Forms.Timer timer;
	public ElapsedTimer LastActivityTime { get => lastActivityTime; }

	ElapsedTimer lastActivityTime = new ElapsedTimer();
	ManualResetEvent disposalSignal = new ManualResetEvent(false);
	Thread monitorThread;

	readonly Thread ui;

	public DeadlockWatchdog()
	{
		// The monitored thread is whichever thread constructs the watchdog, and the WinForms timer
		// also ticks on it, so the constructor must run on the UI thread.
		ui = Thread.CurrentThread;
		timer = new System.Windows.Forms.Timer();
		timer.Interval = 5000;
		timer.Tick += (a, b) => lastActivityTime = new ElapsedTimer();
		timer.Enabled = true;
		monitorThread = new Thread(Monitor) { ApartmentState = ApartmentState.STA };
		monitorThread.Start();
	}

	static StackTrace GetStackTrace(Thread thread)
	{
		StackTrace result = null;
		try
		{
			// The stack of another thread can only be captured while it is suspended. Any failure
			// in suspend, capture or resume yields null, and a failed Resume discards a trace that
			// was already captured.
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

	const int TimeoutIncrementMs = 1000;

	/// <summary>
	/// Polls at a quarter of the timeout, capped at 1000 ms. For example, a 2000 ms timeout gives
	/// 500 ms, 10000 ms gives 1000 ms, and 0 or values under 4 give 1000 ms.
	/// </summary>
	int GetPollIntervalMs()
	{
		int interval = AppHost.ActionRunner.Settings.Common.Other.DeadlockCheckTimeout / 4;
		return interval > 0 ? Math.Min(TimeoutIncrementMs, interval) : TimeoutIncrementMs;
	}

	void Monitor()
	{
		// Counts consecutive overdue polls and is reset whenever activity is seen, so one late
		// poll alone never triggers a report.
		int locked = 0;
		while (!disposalSignal.WaitOne(GetPollIntervalMs()))
		{
			// A zero timeout disables checking, but the loop keeps polling, so a later change to
			// the setting takes effect without restarting the thread.
			if (AppHost.ActionRunner.Settings.Common.Other.DeadlockCheckTimeout == 0)
				continue;

			if (lastActivityTime.ElapsedMilliseconds > AppHost.ActionRunner.Settings.Common.Other.DeadlockCheckTimeout)
			{
				if (++locked >= 2)
				{
					var trace = GetUpdatedStackTrace();
					if (trace != null && (!AppHost.ActionRunner.Settings.Common.Other.IgnoreDeadlocksWithNoDravidorFrames || ContainsDravidorCode(trace)))
						// Shown on this thread: the UI thread is the one that does not respond.
						using (var controller = new DeadlockReportWindow.Controller(trace, this))
							new DeadlockReportWindow() { DataContext = controller }.ShowDialog();
				}
			}
			else
				locked = 0;
		}
		disposalSignal.Dispose();
	}

	/// <summary>
	/// Returns true when any frame's method is declared in an assembly located under this
	/// assembly's directory. If inspecting the frames throws, it answers true so the report is
	/// still shown.
	/// </summary>
	bool ContainsDravidorCode(StackTrace trace)
	{
		try
		{
			string baseDir = Path.GetDirectoryName(typeof(DeadlockWatchdog).Assembly.Location);
			for (int i = 0; i < trace.FrameCount; i++)
			{
				MethodBase m = trace.GetFrame(i).GetMethod();
				if (m == null)
					continue;
				if (m.DeclaringType.Assembly.Location.StartsWith(baseDir, StringComparison.InvariantCultureIgnoreCase))
					return true;
			}
			return false;
		}
		catch
		{
			return true;
		}
	}

	public void Dispose()
	{
		timer.Enabled = false;
		timer.Dispose();
		disposalSignal.Set();
	}

	/// <summary>
	/// Retries up to 10 times, 100 ms apart (about one second in all), because capture can fail
	/// transiently. Returns null only if every attempt fails.
	/// </summary>
	public StackTrace GetUpdatedStackTrace()
	{
		StackTrace result = null;
		for (int i = 0; i < 10; i++)
		{
			result = GetStackTrace(ui);
			if (result != null)
				break;
			Thread.Sleep(100);
		}
		return result;
	}
}
