/*
 * Runs a Valgrind tool under GDB. The constructor turns the settings type into the Valgrind
 * command line, and Initialize hooks three events: debugging start, stop preprocessing and engine
 * log output. Log text is collected until the vgdb error marker appears. Each block before the
 * marker is stripped of "==pid==" prefixes and "Continuing" lines, queued, and signalled through a
 * semaphore. On a SIGTRAP stop, the newest queued block replaces the stop message, waiting up to
 * 500 ms for one to arrive. resumeEvent is set by debugging start or Resume, and WaitForResume
 * blocks until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using VisualGDBExtensibility;
using System.Windows.Controls;
using System.Management;
using System.ServiceProcess;
using System.Runtime.ConstrainedExecution;
using BSPEngine;
using System.Web;
using Dravidor.GUI.WPF.Controls.RuleBased;
using DLista = System.Collections.Generic.Dictionary<string, string>;
using Dravidor.GUI.WPF.Basics;
using VisualGDB.Backend.Subsystems.Debugging;

class ValgrindGdbSession : LinuxDynamicAnalyzer
{
	public ValgrindGdbSession(GDBController controller, RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings cfg) : base(controller)
	{
		resumeEvent = new ManualResetEvent(false);
		outputBuilder = new StringBuilder();
		outputQueue = new Queue<string>();
		outputSemaphore = new Semaphore(0, int.MaxValue);

		settings = cfg;

		// For memcheck, the leak-check mode and extra arguments are formatted in, e.g. mode full
		// with extras "-v" gives "--tool=memcheck --leak-check=full -v". A custom analyzer passes
		// only the extra arguments.
		if (cfg is RemoteDebugSubsystemSettings.MemcheckSettings)
			analyzerArguments = string.Format("--tool=memcheck --leak-check={0} {1}",
				((RemoteDebugSubsystemSettings.MemcheckSettings)cfg).LeakCheckMode,
				cfg.ExtraArguments);
		else if (cfg is RemoteDebugSubsystemSettings.CustomAnalyzerSettings)
			analyzerArguments = cfg.ExtraArguments;
		else if (cfg is RemoteDebugSubsystemSettings.DRDSettings)
			analyzerArguments = "--tool=drd " + cfg.ExtraArguments;
		else if (cfg is RemoteDebugSubsystemSettings.HelgrindSettings)
			analyzerArguments = "--tool=helgrind " + cfg.ExtraArguments;
		else
			throw new Exception("Unsupported Linux dynamic analyzer");
	}

	protected override string ExtraArguments
	{
		get
		{
			return analyzerArguments;
		}
	}

	protected override int GdbPort
	{
		get
		{
			return settings.GDBPort;
		}
	}

	public override void Initialize(DebuggingToolchain toolchain, MappingSourceBase backend)
	{
		base.Initialize(toolchain, backend);

		((GDBController)toolchain).DebuggingStarted += OnDebuggingStarted;
		toolchain.PreprocessCallbackArguments += OnPreprocessCallbackArguments;
		EngineTracker.LogPostback += OnLogMessage;
	}

	private void OnPreprocessCallbackArguments(GDBController gdb, GDBController.StopEventArgs e)
	{
		// Only SIGTRAP signal stops are rewritten; all other stops keep their message.
		if (e.StopReason == GDBController.KnownStopReason.SignalReceived)
		{
			var str = e.Body?.GetNamedPart("signal-name")?.AsString();
			if (str == "SIGTRAP")
			{
				var trailingSegment = WaitForOutput(500);
				if (trailingSegment != null)
					e.Message = trailingSegment;
			}
		}
	}

	/// <summary>
	/// Drops every queued block except the newest and returns it. If the queue is empty, it waits
	/// on the semaphore and returns null on timeout. Discarded blocks leave their semaphore
	/// releases behind, so a wakeup can find the queue empty. The loop then checks again and waits
	/// a full maxWaitMs once more, so the total wait can exceed maxWaitMs.
	/// </summary>
	public string WaitForOutput(int maxWaitMs)
	{
		for (; ; )
		{
			lock (outputQueue)
			{
				while (outputQueue.Count > 1)
					outputQueue.Dequeue();
				if (outputQueue.Count > 0)
					return outputQueue.Dequeue();
			}

			if (!outputSemaphore.WaitOne(maxWaitMs))
				return null;
		}
	}

	void OnLogMessage(string str, OutputKind param)
	{
		// Any exception in this log handler is swallowed, so the log callback never throws back to
		// its caller.
		try
		{
			outputBuilder.Append(str);

			for (; ; )
			{
				var buf = outputBuilder.ToString();
				// Each occurrence of this marker line ends one error report; text after it stays
				// buffered for the next report.
				var idx = buf.IndexOf("(action on error) vgdb me ... \r\n");

				if (idx == -1)
					break;

				outputBuilder.Remove(0, idx + "(action on error) vgdb me ... \r\n".Length);

				// The split uses buf, the text captured before Remove, so it still holds the
				// report before the marker.
				var messages = buf.Substring(0, idx).Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
				StringBuilder cleanedBuf = new StringBuilder();
				foreach (var line in messages)
				{
					var cleanLine = line.Trim();
					// "==1234== Invalid read" finds the second "==" at index 6 and keeps " Invalid
					// read". That leading space is why the skip test looks for " Continuing " with
					// a leading space.
					if (cleanLine.StartsWith("=="))
					{
						idx = cleanLine.IndexOf("==", 2);
						if (idx != -1)
							cleanLine = cleanLine.Substring(idx + 2);
					}
					// A line that was only "==pid==" becomes empty here and is dropped.
					if (cleanLine == "" || cleanLine.StartsWith(" Continuing "))
						continue;
					cleanedBuf.AppendLine(cleanLine);
				}

				lock (outputQueue)
					outputQueue.Enqueue(cleanedBuf.ToString());

				// Released once per enqueued block, outside the lock, so a waiting WaitForOutput
				// wakes for each report.
				outputSemaphore.Release();
			}
		}
		catch
		{
		}
	}

	protected override void Resume()
	{
		// The event is set before base.Resume runs, and it is never reset here, so every later
		// WaitForResume returns immediately.
		resumeEvent.Set();
		base.Resume();
	}

	protected override void WaitForResume()
	{
		resumeEvent.WaitOne();
	}

	void OnDebuggingStarted(GDBController check)
	{
		resumeEvent.Set();
	}

	StringBuilder outputBuilder;
	/// <summary>
	/// Cleaned reports are shared between the log handler and WaitForOutput; every access takes a
	/// lock on this queue.
	/// </summary>
	Queue<string> outputQueue;
	string analyzerArguments;
	Semaphore outputSemaphore;
	RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings settings;
	/// <summary>
	/// Starts unset; OnDebuggingStarted or Resume sets it to release WaitForResume.
	/// </summary>
	ManualResetEvent resumeEvent;
}
