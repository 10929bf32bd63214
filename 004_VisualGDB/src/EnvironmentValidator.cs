/*
 * Compares the environment variables seen by an interactive xterm SSH shell with those seen by a
 * command run through the command runner, and returns the variables whose values differ. Both
 * sides print `env` between a start and an end marker line built from fresh GUIDs, and
 * ParseEnvOutput turns the lines between those markers into a name-to-value map. For the shell
 * side, ShellOutputCollector gathers the channel bytes and signals a wait event once the end
 * marker starts a line or the channel closes. Configured and built-in filters then drop variables
 * from the comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDBExtensibility;
using BSPEngine;

internal static class EnvironmentValidator
{
	/// <summary>
	/// One variable whose interactive value differs from the value seen by the runner command;
	/// AutoValue is null when the runner command lacks the variable.
	/// </summary>
	public class VariableMismatchRecord
	{
		public override string ToString()
		{
			return string.Format("{0}: {1} => {2}", Name, InteractiveValue, AutoValue);
		}

		public string Name { get; set; }
		public string InteractiveValue { get; set; }
		public string AutoValue { get; set; }
	}

	/// <summary>
	/// Matches markers by exact trimmed equality, so the echoed command line holding both markers
	/// never counts as one. Splits at the first '=', so "A=b=c" gives key A and value "b=c"; a
	/// repeated key keeps its last value.
	/// </summary>
	private static Dictionary<string, string> ParseEnvOutput(string start, string end, IEnumerable<string> output)
	{
		Dictionary<string, string> rs = new Dictionary<string, string>();
		bool outputStarted = false;
		foreach (string line in output)
		{
			if (line == null)
				continue;

			string lineTrimmed = line.Trim();

			if (lineTrimmed == start)
			{
				outputStarted = true;
				continue;
			}

			if (lineTrimmed == end)
				return rs;

			if (!outputStarted)
				continue;

			int equalSign = lineTrimmed.IndexOf('=');
			if (equalSign != -1)
				rs[lineTrimmed.Substring(0, equalSign)] = lineTrimmed.Substring(equalSign + 1);
		}

		// Reached only when the end marker never appeared; logs the raw lines before throwing.
		Diagnostics2.Log.Info("Unexpected output from 'env':");
		foreach (string line in output)
			Diagnostics2.Log.Info("  " + line);

		throw new Exception("Cannot parse the output of env - missing start/end marker");
	}

	public static VariableMismatchRecord[] CompareEnvironments(CommandRunner2 runner, SshConnectionInfo connection, int timeout)
	{
		string start = "---start-" + Guid.NewGuid().ToString() + "---";
		string end = "---end-" + Guid.NewGuid().ToString() + "---";
		// The trailing newline submits the line, and exit ends the shell once the output is
		// printed.
		string InteractiveCommand = string.Format("echo {0} && env && echo {1} && exit\n", start, end);

		Dictionary<string, string> interactive;

		using (ShellChannel reader = connection.OpenChannel(null, "xterm", ChannelOptions.Normal))
		using (var accumulator = new ShellOutputCollector(end))
		{
			reader.DataReceived += new BufferReceivedCallback(accumulator.OnDataReceived);
			reader.Closed += new ChannelClosedHandler(accumulator.OnSessionClosed);
			reader.IsOpen = true;

			byte[] InteractiveCommandData = Encoding.UTF8.GetBytes(InteractiveCommand);
			// Resends the command up to three times, stopping as soon as the event is signaled by
			// the marker or by the channel closing.
			for (int trial = 0; trial < 3; trial++)
			{
				reader.k1.Write(InteractiveCommandData, 0, InteractiveCommandData.Length);
				if (accumulator.WaitForMarker(timeout))
					break;
			}

			if (!accumulator.WaitForMarker(timeout))
			{
				reader.k1.Write(new byte[] { 3 }, 0, 1);
				Diagnostics2.Log.Info("Environment validation failed");
				Diagnostics2.Log.Info("Environment validation command line: " + InteractiveCommand.TrimEnd());
				string accumulatedOutput = accumulator.Output ?? "";
				Diagnostics2.Log.Info(string.Format("Environment validation response ({0} characters, timeout={1}): ", accumulatedOutput.Length, timeout));
				foreach (string line in accumulatedOutput.Split('\n'))
					Diagnostics2.Log.Info("  " + line.TrimEnd());
				throw new TimeoutException("Timed out waiting for 'env' command");
			}

			// Any trailing '\r' left by the split is removed by the trim in ParseEnvOutput.
			interactive = ParseEnvOutput(start, end, accumulator.Output.Split('\n'));
		}

		List<string> autoLines = runner.RunCommand("echo", string.Format("{0} && env && echo {1}", start, end), null, null, -1, CommandFlags.None, null).OutputLines;
		Dictionary<string, string> auto = ParseEnvOutput(start, end, autoLines);

		// Semicolon-separated names from settings; a null setting gives no ignored names.
		Dictionary<string, bool> ignore = ArrayComparer.ToDictionary<string, bool>((AppHost.ActionRunner.Settings.Common.SSH.IgnoredMismatchingEnvironmentVariables ?? "").Split(';'), null);

		List<VariableMismatchRecord> rs = new List<VariableMismatchRecord>();
		// Iterates only the interactive keys, so a variable that only the runner command has is
		// never reported.
		foreach (var kv in interactive)
			if (!ignore.ContainsKey(kv.Key) && !kv.Key.Contains("(") && !kv.Key.Contains("%") && !kv.Key.StartsWith("INFINALITY_FT_") && kv.Key != "SSH_SESSID" && !kv.Key.StartsWith("DBUS_") && !kv.Value.Contains("\x1b"))
			{
				string autoValue;
				auto.TryGetValue(kv.Key, out autoValue);
				if (autoValue != kv.Value)
					rs.Add(new VariableMismatchRecord() { Name = kv.Key, AutoValue = autoValue, InteractiveValue = kv.Value });
			}

		// Returns null rather than an empty array when nothing differs.
		return rs.Count == 0 ? null : rs.ToArray();
	}

	private class ShellOutputCollector : IDisposable
	{
		List<byte> accum = new List<byte>();
		ManualResetEvent newOutput = new ManualResetEvent(false);
		string completionText;

		public ShellOutputCollector(string completionText)
		{
			this.completionText = completionText;
		}

		/// <summary>
		/// Decodes the whole buffer under the lock on every read.
		/// </summary>
		public string Output { get { lock (accum) { return Encoding.UTF8.GetString(accum.ToArray()); } } }
		public void Dispose() { newOutput.Close(); newOutput = null; }

		public void OnDataReceived(object sender, byte[] input, int pos, int length, int stream)
		{
			// Only data from stream 0 is collected.
			if (input == null || stream != 0)
				return;

			lock (accum)
			{
				accum.Capacity = Math.Min(accum.Capacity, accum.Count + length);
				for (int i = 0; i < length; i++)
					accum.Add(input[pos + i]);
			}

			try
			{
				// Requiring a newline before the marker skips the echoed command, where the marker
				// follows "echo ". Exceptions are swallowed, for example after Dispose.
				if (Output.Contains("\n" + completionText))
					if (newOutput != null)
						newOutput.Set();
			}
			catch { }
		}

		/// <summary>
		/// Closing the channel releases the waiter early instead of letting it run to the timeout.
		/// </summary>
		internal void OnSessionClosed(object sender)
		{
			try
			{
				if (newOutput == null)
					return;
				newOutput.Set();
			}
			catch { }
		}

		internal bool WaitForMarker(int timeout)
		{
			return newOutput.WaitOne(timeout, false);
		}
	}
}
