using System;
using System.Collections.Generic;
using ZalmeZa.Commands;

/// <summary>
/// Runs a command line of a vendor tool manager on this computer, writing its output to the log of
/// the background task that runs it.
/// </summary>
public static class ExtractorRunner
{
	/// <summary>
	/// Runs the command and waits for it. Each output line goes to the log and to lineHandler;
	/// started is called once the process runs. A non-zero exit code throws unless ignoreExitCode
	/// is set. Returns the exit code.
	/// </summary>
	public static int Run(ExtractorDirectory directory, LaunchSpec spec, ProgressContext progress, Action<string> lineHandler, bool ignoreExitCode, Action started)
	{
		progress?.Log("> " + spec.CommandText);
		using (var process = CreateProcess(directory, spec, out string executable))
		{
			process.LineReceived += (state, line) =>
			{
				progress?.Log(line);
				lineHandler?.Invoke(line);
			};
			process.Start();
			started?.Invoke();
			process.WaitForExit();
			int exitCode = process.ExitCode ?? -1;
			if (exitCode != 0 && !ignoreExitCode)
				throw new Exception(executable + " exited with code " + exitCode);
			return exitCode;
		}
	}

	/// <summary>
	/// Runs the command like Run, turning each output line into a progress update that is shown as
	/// the status of the task.
	/// </summary>
	public static int RunWhileHandlingNotifications(ExtractorDirectory directory, LaunchSpec spec, ProgressContext progress, Func<string, MeldeTia.Tasks.ProgressUpdate> lineParser, bool ignoreExitCode, Action started)
	{
		return Run(directory, spec, progress, line =>
		{
			var update = lineParser(line);
			if (update.Text != null || update.Progress != null)
				progress?.TaskInstance?.SetStatus(new StatusReport(update.Text, update.Progress ?? -1));
		}, ignoreExitCode, started);
	}

	/// <summary>
	/// Hands each output line of a process started with ProcessOptions.CaptureOutput to the handler
	/// on the calling thread, until the process has ended.
	/// </summary>
	public static void ObserveOutputLinesWhileHandlingNotifications(RunningProcess process, Action<SwitchState, string> handler)
	{
		process.DeliverLines(handler);
	}

	internal static RunOptions CreateProcess(ExtractorDirectory directory, LaunchSpec spec, out string executable)
	{
		SplitCommandLine(spec.CommandText, out executable, out string arguments);
		var env = spec.Environment?.Clone() ?? new ModifiedEnvirionment();
		if (!string.IsNullOrEmpty(directory?.Path))
			env.Records.Insert(0, new ModifiedEnvirionment.Record("PATH", directory.Path + System.IO.Path.PathSeparator + "%PATH%"));
		return new RunOptions(executable, arguments, spec.WorkingDirectory, env, null, null, RunOptions.OutputFraming.Lines, null, null);
	}

	/// <summary>
	/// The first word of the command line (in double quotes when it has spaces) is the program;
	/// the rest is passed on as it is.
	/// </summary>
	static void SplitCommandLine(string commandLine, out string executable, out string arguments)
	{
		commandLine = commandLine.Trim();
		int end;
		if (commandLine.StartsWith("\""))
		{
			end = commandLine.IndexOf('"', 1);
			if (end < 0)
				end = commandLine.Length;
			executable = commandLine.Substring(1, Math.Max(0, end - 1));
			end = Math.Min(end + 1, commandLine.Length);
		}
		else
		{
			end = commandLine.IndexOf(' ');
			if (end < 0)
				end = commandLine.Length;
			executable = commandLine.Substring(0, end);
		}
		arguments = commandLine.Substring(end).Trim();
	}
}
