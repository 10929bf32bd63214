using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ZalmeZa.Commands;

/// <summary>
/// The code-model query of an embedded project (Arduino, WICED, ESP-IDF, Mbed): runs the tool that
/// reports how the project is built, hands its output to the project's parser and records the
/// state of the files the model was read from.
/// </summary>
internal abstract class ProjectBuildBase
{
	/// <summary>
	/// How often a query is run again when its parser asks for it (RetryRequestedException).
	/// </summary>
	const int MaxRetries = 1;

	protected readonly PathSegments Context;

	/// <summary>
	/// The build log of the query; null when the query runs without one.
	/// </summary>
	protected readonly BuildEnvironment2 Log;

	/// <summary>
	/// Set by Cancel; steps that wait on tools of their own wait on it too.
	/// </summary>
	protected readonly ManualResetEvent CancelEvent = new ManualResetEvent(false);

	readonly object _Lock = new object();
	BuildSession _Session;

	protected ProjectBuildBase(PathSegments context, BuildEnvironment2 log)
	{
		Context = context;
		Log = log;
	}

	/// <summary>
	/// Starts the tool; its output lines and its end go to the listener.
	/// </summary>
	protected abstract BuildSession StartCodeModelQuery(ILineListener listener);

	/// <summary>
	/// Reads the code model from the query's output (and the files the tool wrote). Null when
	/// there is nothing to read.
	/// </summary>
	protected abstract ProjectAnalysisResult[] ParseCodeModel(IEnumerable<string> output);

	/// <summary>
	/// Writes the files and settings that the model was read from to the snapshot file, so that a
	/// later load can tell whether the model is still valid. By default no snapshot is written.
	/// </summary>
	protected virtual BuildResult BuildSnapshot(ProjectAnalysisResult[] results, string snapshotFile) => default(BuildResult);

	/// <summary>
	/// Runs the query to its end and parses its output; a parser that asks for a retry (after it
	/// repaired what the tool needed) gets the query run once more. With a snapshot file, the
	/// state of the model's files is recorded there.
	/// </summary>
	public ProjectAnalysisResult[] QueryCodeModel(string snapshotFile, out BuildResult snapshot)
	{
		for (int attempt = 0; ; attempt++)
		{
			var output = new OutputCollector();
			BuildSession session;
			lock (_Lock)
			{
				if (CancelEvent.WaitOne(0))
					throw new OperationCanceledException();
				session = _Session = StartCodeModelQuery(output);
			}

			try
			{
				if (WaitHandle.WaitAny(new WaitHandle[] { output.Finished, CancelEvent }) != 0)
				{
					session.Stop();
					throw new OperationCanceledException();
				}
			}
			finally
			{
				lock (_Lock)
					_Session = null;
				(session as IDisposable)?.Dispose();
			}

			if (output.ExitCode != 0)
				Log?.WriteLine("Code model query exited with code " + (output.ExitCode?.ToString() ?? "(unknown)"), true, null);

			ProjectAnalysisResult[] results;
			try
			{
				results = ParseCodeModel(output.Lines);
			}
			catch (RetryRequestedException) when (attempt < MaxRetries)
			{
				continue;
			}

			snapshot = snapshotFile == null ? default(BuildResult) : BuildSnapshot(results, snapshotFile);
			return results;
		}
	}

	/// <summary>
	/// Whether a snapshot of the results taken now is the one saved in the snapshot file (with the
	/// same tool directories): then nothing the model was read from has changed. A project that
	/// writes no snapshot is never current.
	/// </summary>
	public bool IsSnapshotCurrent(ProjectAnalysisResult[] results, string snapshotFile, BuildResult saved)
	{
		if (results == null || !File.Exists(snapshotFile))
			return false;

		string current = snapshotFile + ".new";
		try
		{
			BuildResult now = BuildSnapshot(results, current);
			return now.PathEntry == saved.PathEntry && File.Exists(current) && File.ReadAllText(current) == File.ReadAllText(snapshotFile);
		}
		finally
		{
			if (File.Exists(current))
				File.Delete(current);
		}
	}

	/// <summary>
	/// Stops the running query; QueryCodeModel then throws OperationCanceledException.
	/// </summary>
	public void Cancel()
	{
		lock (_Lock)
		{
			CancelEvent.Set();
			_Session?.Stop();
		}
	}

	/// <summary>
	/// What BuildSnapshot recorded besides the files: the tool directories (a PATH fragment) the
	/// model was read with; null when none.
	/// </summary>
	public struct BuildResult
	{
		public string PathEntry;
	}

	/// <summary>
	/// Thrown by ParseCodeModel when it has repaired what the tool needed and the query must run
	/// again.
	/// </summary>
	public class RetryRequestedException : Exception
	{
	}

	/// <summary>
	/// A running query: one process or a queue of them.
	/// </summary>
	public abstract class BuildSession
	{
		public abstract void Stop();
	}

	/// <summary>
	/// A query that is one process, started by the caller.
	/// </summary>
	public class CommandRunnerBase : BuildSession, IDisposable
	{
		readonly RunOptions _Process;

		public CommandRunnerBase(RunOptions process)
		{
			_Process = process;
		}

		public CommandChannel Channel => _Process;

		public override void Stop()
		{
			if (!_Process.HasExited)
				_Process.KillAndWait();
		}

		public virtual void Dispose()
		{
			_Process.Dispose();
		}
	}

	/// <summary>
	/// A query of several commands run one after another: each next command starts when the one
	/// before exits with 0; a failing command or the last one ends the session.
	/// </summary>
	public class CommandSession : BuildSession, ILineListener, IDisposable
	{
		readonly ILineListener _Listener;
		readonly List<KeyValuePair<CommandLineAction, string>> _Commands = new List<KeyValuePair<CommandLineAction, string>>();
		readonly List<RunOptions> _Processes = new List<RunOptions>();
		readonly object _Lock = new object();
		bool _Stopped;

		public CommandSession(ILineListener listener)
		{
			_Listener = listener;
		}

		public void AddCommand(CommandLineAction command, string title)
		{
			_Commands.Add(new KeyValuePair<CommandLineAction, string>(command, title));
		}

		public void Start()
		{
			if (_Commands.Count == 0)
				OnFinished(null, 0);
			else
				StartCommand(0);
		}

		void StartCommand(int index)
		{
			RunOptions process;
			lock (_Lock)
			{
				if (_Stopped)
					return;
				process = new RunOptions(_Commands[index].Key, this, null, RunOptions.Flags.None, null);
				_Processes.Add(process);
			}

			// The title line is a status record: parsers skip lines starting with "===".
			_Listener?.LineReceived(process, SwitchState.On, "=== " + _Commands[index].Value + " ===");
			process.Start();
		}

		public void LineReceived(CommandChannel channel, SwitchState state, string line)
		{
			_Listener?.LineReceived(channel, state, line);
		}

		public void SessionTerminated(CommandChannel channel, int? exitCode)
		{
			int index;
			lock (_Lock)
				index = _Processes.IndexOf(channel as RunOptions);
			if (index >= 0 && index < _Commands.Count - 1 && exitCode == 0)
				StartCommand(index + 1);
			else
				OnFinished(channel, exitCode);
		}

		/// <summary>
		/// Called once when the session ends (the last command exited or one failed).
		/// </summary>
		protected virtual void OnFinished(CommandChannel channel, int? exitCode)
		{
			_Listener?.SessionTerminated(channel, exitCode);
		}

		public override void Stop()
		{
			RunOptions[] processes;
			lock (_Lock)
			{
				_Stopped = true;
				processes = _Processes.ToArray();
			}
			foreach (var process in processes)
				if (!process.HasExited)
					process.KillAndWait();
		}

		public void Dispose()
		{
			foreach (var process in _Processes)
				process.Dispose();
		}
	}

	/// <summary>
	/// Keeps the query's output lines until the query ends.
	/// </summary>
	class OutputCollector : ILineListener
	{
		readonly List<string> _Lines = new List<string>();
		public readonly ManualResetEvent Finished = new ManualResetEvent(false);
		public int? ExitCode;

		public string[] Lines
		{
			get
			{
				lock (_Lines)
					return _Lines.ToArray();
			}
		}

		public void LineReceived(CommandChannel channel, SwitchState state, string line)
		{
			lock (_Lines)
				_Lines.Add(line);
		}

		public void SessionTerminated(CommandChannel channel, int? exitCode)
		{
			ExitCode = exitCode;
			Finished.Set();
		}
	}
}
