using System;
using System.Diagnostics;
using System.IO;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using Thread = System.Threading.Thread;

/// <summary>
/// Runs each command in its own shell process inside the WSL distribution (wsl.exe -d name), from
/// a script that sets its directory and environment. Used while the optimized WSL interface
/// (ShellCommandProvider) is switched off in the settings.
/// </summary>
class MultiShellCommandProvider : CommandRunnerBase
{
	public MultiShellCommandProvider(ExecutionContext distro) : base(distro) { }

	protected override CommandSessionBase CreateLineProcess(ILineListener listener, string command, string arguments, string workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var action = new CommandLineAction { Command = command, Arguments = arguments, WorkingDirectory = workingDirectory, Environment = environment };
		var session = new MultiShellSession(Distro, action, flags, listener);
		session.HandleSudoPrompt();
		return session;
	}

	protected override CommandSessionBase CreatePipeProcess(DeviceTarget target, string command, string arguments, string workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var action = new CommandLineAction { Command = command, Arguments = arguments, WorkingDirectory = workingDirectory, Environment = environment };
		var session = new MultiShellSession(Distro, action, flags, target);
		session.HandleSudoPrompt();
		return session;
	}

	public class MultiShellSession : CommandSessionBase
	{
		string _ScriptFile;
		Process _Process;
		Thread _StdOut;
		Thread _StdErr;

		public MultiShellSession(ExecutionContext distro, CommandLineAction action, CommandFlags flags, ILineListener listener) : base(distro, action, flags, listener) { }
		public MultiShellSession(ExecutionContext distro, CommandLineAction action, CommandFlags flags, DeviceTarget target) : base(distro, action, flags, target) { }
		public MultiShellSession(ExecutionContext distro, CommandLineAction action, CommandFlags flags, CommandSessionTarget target) : base(distro, action, flags, target) { }

		public override bool IsRunning => _Process != null && !_Process.HasExited;

		protected override void InitializeProcess(CommandLineAction action, CommandFlags flags, bool dontCreatePty)
		{
			string commandLine;
			if (action.Command == PtyMarker)
				commandLine = ShellLauncher.GetMonoPrompt() + " \"" + PtyMarker + "\"";
			else
			{
				_ScriptFile = AppHost.GetTempFileName();
				ShellCommandProvider.WriteEnvironmentScript(action.CommandLine, action.WorkingDirectory, action.Environment, flags, _ScriptFile, out SudoToken);
				string scriptPath = Distro.WindowsToLinuxPath(_ScriptFile) ?? throw new Exception("Cannot map " + _ScriptFile + " to a path in " + Distro.Name);
				string shell = (flags & CommandFlags.ForceMonoPromptForScript) != 0 ? ShellLauncher.GetMonoPrompt() : "bash";
				commandLine = shell + " \"" + ShellLauncher.EscapeSpacesAndOtherSpecialSymbolsForProcessLaunch(scriptPath) + "\"";
				if (SudoToken != null)
					commandLine = "sudo -S -p VisualGDB_SudoPassword_" + SudoToken + " " + commandLine;
			}

			// The sudo prompt and the pty device line are picked out of the captured text before
			// any of it reaches the listeners.
			if (action.Command == PtyMarker || SudoToken != null)
				EnableCapture();

			Process process = new Process { StartInfo = ShellLauncher.CreateStartInfo(commandLine, Distro) };
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.Start();
			_Process = process;
			// The stdout reader joins the stderr reader when it ends, so that one is started first.
			_StdErr = new Thread(() => ReadStream(true));
			_StdOut = new Thread(() => ReadStream(false));
			_StdErr.Start();
			_StdOut.Start();
		}

		void ReadStream(bool isError)
		{
			try
			{
				byte[] buffer = new byte[65536];
				Stream stream = isError ? _Process.StandardError.BaseStream : _Process.StandardOutput.BaseStream;
				for (;;)
				{
					int done = stream.Read(buffer, 0, buffer.Length);
					if (done <= 0)
						break;
					OnDataReceived(buffer, done, isError);
				}
			}
			catch (Exception)
			{
			}

			// The stdout reader reports the end once both streams are read, so the exit notice
			// comes after all output.
			if (isError)
				return;
			_StdErr.Join();
			FlushPartialLines();
			int? code = null;
			try
			{
				_Process.WaitForExit();
				code = _Process.ExitCode;
			}
			catch
			{
			}
			ExitCode = code;
			LineListener?.SessionTerminated(this, code);
			PipeReceiver?.PipeClosed(code);
			OutputSink?.OnExit(code);
		}

		public override void WriteBytes(byte[] data, int count = -1)
		{
			if (count < 0)
				count = data.Length;
			var stream = _Process.StandardInput.BaseStream;
			stream.Write(data, 0, count);
			stream.Flush();
		}

		public override void WaitForExit()
		{
			_StdOut.Join();
		}

		public override void Terminate()
		{
			try
			{
				if (!_Process.HasExited)
					_Process.Kill();
			}
			catch
			{
			}
		}

		public override void Dispose()
		{
			try
			{
				_Process.StandardInput.Close();
			}
			catch
			{
			}
			// Closing stdin ends a shell that waits for input; what still runs after 100 ms is killed.
			try
			{
				if (!_Process.WaitForExit(100))
					_Process.Kill();
			}
			catch
			{
			}
			try
			{
				if (_ScriptFile != null && File.Exists(_ScriptFile))
					File.Delete(_ScriptFile);
			}
			catch
			{
			}
		}
	}
}
