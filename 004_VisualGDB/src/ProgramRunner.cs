/*
 * Runs command-line actions under the host's itemized progress reporter, either as a sequence of
 * steps or as one command whose output lines are returned. A step is skipped when its
 * IsAlreadyDone check returns true; otherwise its command runs to completion. On a nonzero exit,
 * its recovery actions run in order. Failures are thrown as OperationCancelledMarker carrying the
 * captured lines and exit code, and HandleException reports them and turns them into
 * OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System.Threading;
using System.Windows.Forms;
using ZalmeZa;
using Dravidor.GUI.Portable.Legacy;

internal class ProgramRunner
{
	struct ActionResult
	{
		public string[] Lines;
		public int ExitCode;
	}

	/// <summary>
	/// Collects lines under a lock, because lines arrive while the waiting thread may read the
	/// list. Finished is set once the session reports termination.
	/// </summary>
	class OutputCollector : ILineListener
	{
		readonly IItemizedProgressReporter _reporter;
		readonly List<string> _lines = new List<string>();

		public readonly ManualResetEvent Finished = new ManualResetEvent(false);

		public int? ExitCode { get; private set; }

		public OutputCollector(IItemizedProgressReporter reporter)
		{
			_reporter = reporter;
		}

		public void LineReceived(CommandChannel channel, SwitchState state, string line)
		{
			_reporter.AppendLogLine(line);
			lock (_lines)
				_lines.Add(line);
		}

		public void SessionTerminated(CommandChannel channel, int? exitCode)
		{
			ExitCode = exitCode;
			Finished.Set();
		}

		public string[] GetCapturedLines()
		{
			lock (_lines)
				return _lines.ToArray();
		}
	}

	/// <summary>
	/// Blocks until the listener's finishedEvent is set. Each line goes to the log, the returned
	/// list, the sink, and the callback when it is not null. Aborting the reporter kills the
	/// process and waits for it.
	/// </summary>
	static ActionResult RunAction(CommandLineAction action, IItemizedProgressReporter reporter, Action<string, IItemizedProgressReporter> onOutputLine, ILineSink lineSink)
	{
		var outputLines = new List<string>();
		var listener = new ProcessSignal((line, type) =>
		{
			reporter.AppendLogLine(line);
			outputLines.Add(line);
			if (line != null)
				onOutputLine?.Invoke(line, reporter);
			lineSink?.WriteMessage(line);
		}, false);

		reporter.AppendLogLine(action.CommandLine);
		using (var executor = new RunOptions(action, listener, null, RunOptions.Flags.UseJobObject | RunOptions.Flags.NoWindow, null))
		{
			reporter.Aborted += () => executor.KillAndWait();
			executor.Start();
			listener.finishedEvent.WaitOne();
		}

		return new ActionResult { Lines = outputLines.ToArray(), ExitCode = listener.exitCode };
	}

	public static void InstallPackages(IEnumerable<ActionStep> actions, string title, string actionName, bool activateOutputPane = true, Action<string, IItemizedProgressReporter> outputCallback = null, HelpTopics.HelpTopic? failureLevel = null)
	{
		ILineSink outputSink = null;
		if (activateOutputPane)
			outputSink = AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, AppHost.ActionRunner.Settings.Embedded.Other.ActivateOutputPaneWhenProgramming);

		AppHost.ActionRunner.RunItemized<int>(reporter => RunActions(reporter, actions, outputCallback, outputSink, actionName, failureLevel),
			title,
			new ErrorHandler(HandleException),
			actions.ArraySelect(step => step.Name));
	}

	static int RunActions(IItemizedProgressReporter reporter, IEnumerable<ActionStep> actions, Action<string, IItemizedProgressReporter> outputCallback, ILineSink outputSink, string actionName, HelpTopics.HelpTopic? failureLevel)
	{
		foreach (var action in actions)
		{
			reporter.ReportTaskProgress(-1, -1, null);
			// A step with no IsAlreadyDone check always runs.
			if (action.IsAlreadyDone?.Invoke(reporter) ?? false)
			{
				reporter.SkipCurrentTask();
				continue;
			}

			// A step with no command still runs OnCompleted and is marked successful.
			if (action.Command != null)
			{
				var result = RunAction(action.Command, reporter, outputCallback, outputSink);
				// The last result decides the outcome. If the command exits 1 and recovery yields
				// A then B, with A exiting 0 and B exiting 2, the step fails with 2. If A exits 3,
				// B never runs and the step fails with 3.
				if (result.ExitCode != 0 && action.RecoveryActions != null)
				{
					foreach (var recoveryAction in AppHost.SafeInvoke(() => action.RecoveryActions(result.ExitCode, result.Lines)).EnsureNotNull())
					{
						result = RunAction(recoveryAction, reporter, outputCallback, outputSink);
						if (result.ExitCode != 0)
							break;
					}
				}

				if (result.ExitCode != 0)
				{
					reporter.ReportTaskCompletion(false);
					reporter.ReportTaskProgress(0, 1, null);
					throw new OperationCancelledMarker(action.Command, null, actionName, result.Lines, result.ExitCode, failureLevel);
				}
			}

			action.OnCompleted?.Invoke(reporter);
			reporter.ReportTaskCompletion(true);
		}

		// Success is signalled only by returning; any failure leaves through the throw above.
		return 0;
	}

	public static string[] ExecuteAndCaptureOutput(CommandLineAction action, string title, string label, HelpTopics.HelpTopic? failureLevel = null)
	{
		return AppHost.ActionRunner.RunItemized<string[]>(reporter => RunAndCollectOutput(action, reporter, label, failureLevel),
			title,
			new ErrorHandler(HandleException),
			new[] { title });
	}

	static string[] RunAndCollectOutput(CommandLineAction action, IItemizedProgressReporter reporter, string label, HelpTopics.HelpTopic? failureLevel = null)
	{
		// This changes the caller's action. PYTHONUNBUFFERED=1 makes Python flush its output, so
		// lines arrive as they are printed.
		if (action.Environment == null)
			action.Environment = new ModifiedEnvirionment();
		action.Environment.Records.Add(new ModifiedEnvirionment.Record("PYTHONUNBUFFERED", "1"));

		var collector = new OutputCollector(reporter);
		reporter.AppendLogLine(action.ToString());
		reporter.ReportTaskProgress(-1, -1, null);
		Diagnostics2.Log.Info(action.ToString());

		var executor = new RunOptions(action, collector, null, RunOptions.Flags.Default, null);
		executor.Start();
		// Polls every 100 ms so that an abort is noticed; on abort the executor is disposed and
		// OperationCanceledException is thrown.
		while (!collector.Finished.WaitOne(100))
		{
			if (reporter.IsAborted)
			{
				executor.Dispose();
				throw new OperationCanceledException();
			}
		}

		executor.WaitForExit();
		// A missing exit code also counts as failure and is reported as -1.
		if (collector.ExitCode != 0)
		{
			reporter.ReportTaskCompletion(false);
			throw new OperationCancelledMarker(action, null, label, collector.GetCapturedLines(), collector.ExitCode ?? -1, failureLevel);
		}

		reporter.ReportTaskCompletion(true);
		return collector.GetCapturedLines();
	}

	/// <summary>
	/// Every exception is shown to the user. Markers are left unhandled and rethrown as
	/// OperationCanceledException, and all other exceptions are marked handled.
	/// </summary>
	static void HandleException(Exception ex, ref bool handled)
	{
		Dialogs2.ReportException(ex);
		if (ex is OperationCancelledMarker)
		{
			handled = false;
			throw new OperationCanceledException();
		}

		handled = true;
	}
}
