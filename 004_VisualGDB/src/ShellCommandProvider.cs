/*
 * Runs a command line as a child process by writing it into a temporary shell script, launching
 * that script through bash or the launcher's prompt (optionally under sudo), and streaming its
 * output back. The provider's two factory methods build a ShellCommandSession and call
 * HandleSudoPrompt on it. The session's InitializeProcess writes the script with
 * WriteEnvironmentScript, starts the process with all three standard streams redirected, and
 * starts one reader thread per output stream. The stdout reader joins the stderr reader and the
 * process before reporting the exit code, so listeners hear of the end only after all output.
 */
using System;
using System.Diagnostics;
using System.IO;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using Thread = System.Threading.Thread;

class ShellCommandProvider : CommandRunnerBase
{
	public ShellCommandProvider(ExecutionContext context) : base(context) { }

	/// <summary>
	/// Differs from CreateLineProcess only in giving the session a DeviceTarget instead of a line
	/// listener; both pass false for sendSudoIfStreamingRaw.
	/// </summary>
	protected override CommandRunnerBase.CommandSessionBase CreatePipeProcess(DeviceTarget target, string command, string arguments, string workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var action = new CommandLineAction { Command = command, Arguments = arguments, WorkingDirectory = workingDirectory, Environment = environment };
		var session = new ShellCommandSession(Distro, action, flags, target, false);
		session.HandleSudoPrompt();
		return session;
	}

	protected override CommandRunnerBase.CommandSessionBase CreateLineProcess(ILineListener listener, string command, string arguments, string workingDirectory, ExpandedEnvironment environment, CommandFlags flags)
	{
		var action = new CommandLineAction { Command = command, Arguments = arguments, WorkingDirectory = workingDirectory, Environment = environment };
		var session = new ShellCommandSession(Distro, action, flags, listener, false);
		session.HandleSudoPrompt();
		return session;
	}

	/// <summary>
	/// Lines are written in a fixed order (sudo marker, stty, cd, sourced setup files, variable
	/// assignments, then the command), so the command runs in the chosen directory with the full
	/// environment. "\n" line endings keep carriage returns out of the bash script.
	/// </summary>
	public static void WriteEnvironmentScript(string commandLine, string workingDirectory, ModifiedEnvirionment environment, CommandFlags flags, string scriptFile, out string sudoCookie)
	{
		var writer = new StreamWriter(scriptFile);
		writer.NewLine = "\n";
		using (var sw = writer)
		{
			if ((flags & CommandFlags.RunAsRoot) != 0)
			{
				// The echo is the script's first output, so seeing it shows the script has started
				// under sudo; the cookie is returned through sudoCookie, which is null when
				// RunAsRoot is not set.
				sudoCookie = Guid.NewGuid().ToString();
				sw.WriteLine("echo VisualGDB_SudoDone_" + sudoCookie);
			}
			else
				sudoCookie = null;

			if ((flags & CommandFlags.DisableEcho) != 0)
				sw.WriteLine("stty -echo");

			if (workingDirectory.IsNonTrivial())
				sw.WriteLine("cd \"" + workingDirectory + "\"");

			// The environment may be null; the null-conditional access handles that before
			// EnsureNotNull.
			foreach (string setupFile in (environment?.EnvironmentSetupFiles).EnsureNotNull())
				sw.WriteLine(". " + setupFile);

			foreach (ModifiedEnvirionment.Record record in (environment?.Records).EnsureNotNull())
				sw.WriteLine(FileSystemProvider.FormatVariableAssignment(EnvironmentVariables.Default, record.VariableName, record.Value));

			sw.WriteLine(commandLine);
		}
	}

	public class ShellCommandSession : CommandRunnerBase.CommandSessionBase
	{
		string _SudoFile;
		Process _Process;
		Thread _StdOut;
		Thread _StdErr;

		public ShellCommandSession(ExecutionContext context, CommandLineAction action, CommandFlags flags, ILineListener listener, bool sendSudoIfStreamingRaw = false) : base(context, action, flags, listener, sendSudoIfStreamingRaw) { }
		public ShellCommandSession(ExecutionContext context, CommandLineAction action, CommandFlags flags, DeviceTarget target, bool sendSudoIfStreamingRaw = false) : base(context, action, flags, target, sendSudoIfStreamingRaw) { }
		public ShellCommandSession(ExecutionContext context, CommandLineAction action, CommandFlags flags, CommandRunnerBase.CommandSessionTarget target, bool sendSudoIfStreamingRaw = false) : base(context, action, flags, target, sendSudoIfStreamingRaw) { }

		public override bool IsRunning => !_Process.HasExited;

		/// <summary>
		/// Each step has its own catch so a failure still lets the next run: stdin is closed so a
		/// script reading input can end, it gets 100 ms before being killed, and then the temporary
		/// script is deleted.
		/// </summary>
		public override void Dispose()
		{
			try
			{ 
				_Process.StandardInput.Close();
			}
			catch
			{ }
			try
			{ 
				if (!_Process.WaitForExit(100))
					_Process.Kill();
			}
			catch
			{	}

			try
			{
				if (_SudoFile != null && File.Exists(_SudoFile))
					File.Delete(_SudoFile);
			}
			catch
			{ }
		}

		/// <summary>
		/// Joining the reader threads is enough, because the stdout thread itself waits for the
		/// process and reports its exit before ending.
		/// </summary>
		public override void WaitForExit()
		{
			JoinOutputThreads();
		}

		public override void Terminate()
		{
			try
			{
				if (!_Process.HasExited)
					_Process.Kill();
			}
			catch
			{ }
		}

		/// <summary>
		/// A negative length, the default, writes the whole array; the flush sends the bytes at
		/// once instead of leaving them buffered.
		/// </summary>
		public override void WriteBytes(byte[] data, int length = -1)
		{
			if (length < 0)
				length = data.Length;
			var stream = _Process?.StandardInput.BaseStream;
			stream.Write(data, 0, length);
			stream.Flush();
		}

		protected override void InitializeProcess(CommandLineAction action, CommandFlags flags, bool useRawStream)
		{
			// No script is written for "<makepty>", so _SudoFile stays null and Dispose has
			// nothing to delete.
			if (action.Command != "<makepty>")
			{
				_SudoFile = AppHost.GetTempFileName();
				ShellCommandProvider.WriteEnvironmentScript(action.CommandLine, action.WorkingDirectory, action.Environment, flags, _SudoFile, out SudoToken);
			}


			if (action.Command == "<makepty>" || SudoToken != null)
				EnableCapture();

			_StdOut = new Thread(StdOutThread);
			Process process = new Process();
			string params1;
			if (action.Command == "<makepty>")
				params1 = ShellLauncher.GetMonoPrompt() + " \"" + action.Command + "\"";
			else
			{
				string shell = "bash";
				if ((flags & CommandFlags.ForceMonoPromptForScript) != 0)
					shell = ShellLauncher.GetMonoPrompt();
				// The script path is escaped and quoted so spaces in the temporary path survive
				// the launch.
				params1 = shell + " \"" + ShellLauncher.EscapeSpacesAndOtherSpecialSymbolsForProcessLaunch(_SudoFile) + "\"";
				// sudo -S reads the password from stdin and -p sets its prompt; with token "abc"
				// the prompt becomes VisualGDB_SudoPassword_abc, followed by the bash command.
				if(SudoToken != null)
					params1 = "sudo -S -p VisualGDB_SudoPassword_" + SudoToken + " " + params1;
			}
			process.StartInfo = ShellLauncher.CreateStartInfo(params1);
			
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.Start();
			_Process = process;
			_StdErr = new Thread(StdErrThread);
			// The stdout reader waits for the stderr reader before it reports the end, so that one
			// is started first.
			_StdErr?.Start();
			_StdOut.Start();
		}

		private void ProcessStreamThread(bool useStdError)
		{
			try
			{
				byte[] buf = new byte[65536];
				Stream stream = useStdError ? _Process.StandardError.BaseStream : _Process.StandardOutput.BaseStream;

				for (; ; )
				{
					// A read of zero bytes means the pipe closed; an exception also ends the loop,
					// and the finally block still reports the end for stdout.
					var read = stream.Read(buf, 0, buf.Length);
					if (read <= 0)
						break;
					OnDataReceived(buf, read, useStdError);
				}
				FlushPartialLines();
			}
			catch (Exception)
			{ }
			finally
			{
				if (!useStdError)
				{
					// The end is reported after the last stderr output too.
					_StdErr?.Join();
					// Stays -1 when the exit code cannot be read.
					int code = -1;
					try
					{
						// The output pipe can close before the process is reaped; ExitCode is
						// readable only after that.
						_Process.WaitForExit();
						ExitCode = code = _Process.ExitCode;
					}
					catch
					{	}
					try
					{
						// All three receivers are optional; they share one try, so an exception in
						// an earlier one skips the later ones.
						LineListener?.SessionTerminated(this, code);
						PipeReceiver?.PipeClosed(code);
						OutputSink?.OnExit(code);
					}
					catch
					{	}
				}
			}
		}

		public void JoinOutputThreads()
		{
			// Since the stdout thread already joins the stderr thread, the second join returns at
			// once.
			_StdOut.Join();
			_StdErr?.Join();
		}

		private void StdOutThread() { ProcessStreamThread(false); }
		private void StdErrThread() { ProcessStreamThread(true); }
	}
}
