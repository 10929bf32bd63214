/*
 * Runs commands and copies files against a Linux environment given by an ExecutionContext, mapping
 * paths between the Windows and Linux sides. Bulk copies write a bash script of mkdir and cp lines
 * to a temp file, run it with one sh call through the derived class's line process, then delete
 * every temp file. Derived classes supply the two process factories. CommandSessionBase decodes
 * process output and either buffers it in a capture buffer or routes it to a pipe target and a
 * line listener, and it uses that buffer to answer sudo password prompts. The static factories
 * pick the provider and session type from a settings flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal abstract class CommandRunnerBase : ShellCommandBuilder, ConnectionTarget, IDisposable
{
	public readonly ExecutionContext Distro;
	protected const string PtyMarker = "<makepty>"; //this is an impossible local/remote path that is recognized by the shell sessions

	/// <summary>
	/// The line form reports output to an ILineListener and the pipe form to a DeviceTarget,
	/// matching the first two CommandSessionBase constructors.
	/// </summary>
	protected abstract CommandSessionBase CreateLineProcess(ILineListener listener, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, VisualGDBExtensibility.CommandFlags flags);
	protected abstract CommandSessionBase CreatePipeProcess(DeviceTarget target, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, VisualGDBExtensibility.CommandFlags flags);

	/// <summary>
	/// A null distro throws here, so Distro is never null once an instance exists.
	/// </summary>
	public CommandRunnerBase(ExecutionContext distro) => Distro = distro ?? throw new Exception("Invalid WSL distro");

	/// <summary>
	/// Files whose paths cannot be mapped go to errorHandler and are skipped rather than failing
	/// the run; the result is true only when the generated script exits with code 0.
	/// </summary>
	public bool RunCopyScript(string baseDirectory, IEnumerable<FileMapping> files, IEnumerable<MemoryUploadedFile> memoryFiles, OutputLineHandler output, BoundsChangedHandler progress = null, TransferErrorHandler errorHandler = null)
	{
		string tempScriptFile = AppHost.GetTempFileName();
		List<string> tempBackups = new List<string>();
		try
		{
			// The script is added to the cleanup list before anything is written, so the finally
			// block deletes it even if writing fails.
			tempBackups.Add(tempScriptFile);
			// LF-only line endings, so bash does not see a trailing carriage return on every
			// command.
			var batch = new StreamWriter(tempScriptFile)
			{
				NewLine = "\n",
			};
			using (batch)
			{
				if (output != null)
				{
					output("Creating copy script...", ZalmeZa.Building.OutputLineType.Raw);
				}

				batch.WriteLine("#!/bin/bash");
				DirectoryCreator creator = new DirectoryCreator();
				if (baseDirectory != null)
				{
					// EnsureDirectory creates only the parent of the path it is given, so a dummy
					// child makes it create baseDirectory itself: "/home/u/" becomes
					// "/home/u/unused" and yields mkdir -p '/home/u'.
					creator.EnsureDirectory(batch, baseDirectory.TrimEnd('/') + "/unused");
				}

				if (files != null)
				{
					foreach (var file in files)
					{
						// WindowsToLinuxPath gives null when the local path cannot be mapped,
						// which is handled just below.
						var srcPath = Distro.WindowsToLinuxPath(file.LocalPath);
						var dstPath = PathUtil2.Combine(baseDirectory, file.RemotePath);
						if (srcPath == null || dstPath == null)
						{
							if (errorHandler != null)
							{
								errorHandler(file.LocalPath, new Exception("Failed to map path for " + file.LocalPath));
							}
							continue;
						}
						creator.EnsureDirectory(batch, dstPath);
						batch.WriteLine("cp " + QuoteShellArgument(srcPath) + " " + QuoteShellArgument(dstPath));
					}
				}

				if (memoryFiles != null)
				{
					foreach (var hexFile in memoryFiles)
					{
						try
						{
							// Each in-memory file is written to its own temp file for the script
							// to copy from; registering it in tempBackups ensures cleanup, and a
							// failure for one file is reported and the loop moves on.
							string srcPath2 = AppHost.GetTempFileName();
							File.WriteAllBytes(srcPath2, hexFile.Content);
							tempBackups.Add(srcPath2);
							var dstPath2 = PathUtil2.Combine(baseDirectory, hexFile.RemotePath);
							creator.EnsureDirectory(batch, dstPath2);
							batch.WriteLine("cp " + QuoteShellArgument(Distro.WindowsToLinuxPath(srcPath2)) + " " + QuoteShellArgument(dstPath2));
						}
						catch (Exception ex)
						{
							if (errorHandler != null)
							{
								errorHandler(hexFile.RemotePath, ex);
							}
						}
					}
				}
			}

			// This runs after the writer's using block, so the script has been flushed and closed
			// before sh reads it; no listener, working directory, environment or flags are passed.
			using (var copier = CreateLineProcess(null, "sh",
				"-c \"" + QuoteShellArgument(Distro.WindowsToLinuxPath(tempScriptFile)) + "\"",
				null, null, 0))
			{
				copier.WaitForExit();
				return copier.ExitCode == 0;
			}
		}
		finally
		{
			// Deletes the script and every content copy; delete errors are swallowed so they
			// cannot replace the copy result or an earlier exception.
			foreach (var f2 in tempBackups)
			try
			{
				File.Delete(f2);
			}
			catch { }
		}
	}

	/// <summary>
	/// Maps the Linux source to a Windows path and copies the tree locally; with patterns, files
	/// must match at least one wildcard, while directories always pass so nested matches are still
	/// reached.
	/// </summary>
	public void MirrorDirectory(string sourcePath, string destinationPath, RemoteCopier.ProgressHandler progress, PairHandler<object, string> handler, string statisticsFile, string[] patterns, bool option)
	{
		string text = Distro.LinuxToWindowsPath(sourcePath);
		if (text == null)
		{
			throw new Exception("Invalid source path: " + sourcePath);
		}

		Cleaner.PathFilter filter = null;
		if (patterns != null && patterns.Length != 0)
		{
			Regex[] regs = patterns.Select((string p) => BSPEngine.WildcardHelper.WildcardToRegex(p, false)).ToArray();
			filter = new Cleaner.PathFilter((string path, bool isDirectory) => isDirectory || regs.FirstOrDefault(r => r.IsMatch(path)) != null);
		}

		Cleaner.CopyDirectoryTree(text, destinationPath, filter);
		if (statisticsFile != null)
		{
			// The statistics file receives a freshly constructed DirectoryStatistics object.
			BSPEngine.XmlTools.SaveObject(new MeldeTia.DirectoryStatistics(), statisticsFile);
		}
	}

	public string ToWindowsPath(string linuxPath) => "\\\\wsl$\\" + Distro.Name + linuxPath.Replace('/', '\\');

	public CommandChannel StartProcess(ILineListener listener, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, VisualGDBExtensibility.CommandFlags flags) => CreateLineProcess(listener, command, arguments, workingDirectory, environment, flags);

	public IPipedProcess StartPipeProcess(DeviceTarget target, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, VisualGDBExtensibility.CommandFlags flags) => CreatePipeProcess(target, command, arguments, workingDirectory, environment, flags);

	/// <summary>
	/// Opens the mapped Windows path read-only and throws when the Read call returns fewer bytes
	/// than asked, e.g. a 10-byte file with bytesToRead 16.
	/// </summary>
	public byte[] ReadFileHeader(string remotePath, int bytesToRead)
	{
		string path = Distro.LinuxToWindowsPath(remotePath) ?? throw new Exception("Invalid Linux path: " + remotePath);
		var array = new byte[bytesToRead];
		using (var fileStream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
		{
			if (fileStream.Read(array, 0, array.Length) != array.Length)
			{
				throw new Exception("Cannot read file header from " + remotePath);
			}
		}

		return array;
	}

	/// <summary>
	/// Path-mapping and copy failures are returned as a message in error instead of being thrown;
	/// an existing destination file is overwritten.
	/// </summary>
	public bool TryCopyFromLinux(string remotePath, string windowsPath, out string error, VisualGDBExtensibility.SimpleProgressHandler progress = null)
	{
		try
		{
			string text = Distro.LinuxToWindowsPath(remotePath) ?? throw new Exception("Invalid Linux path: " + remotePath);
			File.Copy(text, windowsPath, overwrite: true);
			error = null;
			return true;
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return false;
		}
	}

	public string TempDirectory => "/tmp";

	public VisualGDBExtensibility.ExpectedEnvironmentStyle ExpectedStyle => default(VisualGDBExtensibility.ExpectedEnvironmentStyle);

	public IPipedProcess CreateShellSession(DeviceTarget target, string command)
	{
		return null;
	}

	public void ResetState()
	{
	}

	public bool PackArchive(string directory, string resultFile, string mode, out string error, OutputLineHandler output)
	{
		try
		{
			if (Diagnostics4.VerboseLogging)
			{
				ReportFormat(output, "Packing {0} with mode '{1}' and saving it into {2}", directory, mode, resultFile);
			}

			string text = string.Format("cd \"{0}\" && tar -{1}f - *", directory, mode);
			if (Diagnostics4.VerboseLogging)
			{
				ReportFormat(output, "SSH: {0}", text);
			}

			error = "The method or operation is not implemented.";
			return false;
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Wraps the value in single quotes and turns each embedded quote into '\'' so the shell keeps
	/// it literal, e.g. it's becomes 'it'\''s'.
	/// </summary>
	private static string QuoteShellArgument(string value)
	{
		return "'" + value.Replace("'", "'\\''") + "'";
	}

	/// <summary>
	/// A null handler silently drops the text.
	/// </summary>
	private static void Report(OutputLineHandler output, string text)
	{
		if (output != null)
		{
			output(text, ZalmeZa.Building.OutputLineType.Raw);
		}
	}

	private static void ReportFormat(OutputLineHandler output, string format, params object[] args)
	{
		Report(output, string.Format(format, args));
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// Starts a terminal pipe process for PtyMarker, waits up to 5000 ms for a line starting with
	/// '+', takes the rest of that line as ptyDevice (null if none arrived), then ends capturing so
	/// later output is dispatched to the target.
	/// </summary>
	public IPipedProcess WaitForConsole(DeviceTarget target, out string ptyDevice)
	{
		CommandSessionBase session = CreatePipeProcess(target, PtyMarker, null, null, null, (VisualGDBExtensibility.CommandFlags)1);
		using (var context = new VisualGDB.Common_GUI.WPF.ConditionWaitContext
		{
			Text = "Waiting for the virtual console...",
			TimeLimit = 5000,
			IsCompleted = () =>
			{
				string text = session.CapturedOutput ?? "";
				// The '+' line may be the very first output or begin any later line.
				return text.StartsWith("+") || text.Contains("\n+");
			},
		})
		{
			AppHost.WaitFor(context);
		}
		string[] array = (session.CapturedOutput ?? "").Split('\n');
		// A line "+X" yields "X"; with no such line the null-conditional leaves ptyDevice null.
		ptyDevice = array.FirstOrDefault((string l) => l.StartsWith("+"))?.Substring(1);
		session.TakeCapturedOutput();
		return session;
	}

	/// <summary>
	/// The same settings flag as in CreateProcess decides the implementation, so runners and
	/// standalone sessions stay consistent.
	/// </summary>
	public static CommandRunnerBase CreateForDistro(ExecutionContext distro)
	{
		if (AppHost.ActionRunner.Settings.Common.Tools.UseOptimizedWSLInterface)
		{
			return new ShellCommandProvider(distro);
		}

		return new MultiShellCommandProvider(distro);
	}

	/// <summary>
	/// Sessions made here report raw bytes to a CommandSessionTarget rather than to a listener or
	/// pipe.
	/// </summary>
	public static CommandSessionBase CreateProcess(ExecutionContext distro, string command, string arguments, VisualGDBExtensibility.CommandFlags flags, CommandSessionTarget target)
	{
		if (AppHost.ActionRunner.Settings.Common.Tools.UseOptimizedWSLInterface)
		{
			return new ShellCommandProvider.ShellCommandSession(distro, new ZalmeZa.Commands.CommandLineAction
			{
				Command = command,
				Arguments = arguments,
			}, flags, target);
		}

		return new MultiShellCommandProvider.MultiShellSession(distro, new ZalmeZa.Commands.CommandLineAction
		{
			Command = command,
			Arguments = arguments,
		}, flags, target);
	}

	/// <summary>
	/// Each constructor stores its own output receiver and then calls InitializeProcess last; that
	/// call runs the derived override before the derived constructor body has executed.
	/// </summary>
	public abstract class CommandSessionBase : CommandChannel, IDisposable, IPipedProcess
	{
		protected readonly DeviceTarget PipeReceiver;
		protected readonly ILineListener LineListener;
		private readonly VisualGDBExtensibility.CommandFlags flags;
		protected readonly ExecutionContext Distro;
		protected readonly CommandSessionTarget OutputSink;
		private int? exitCode;
		private StringBuilder capture;
		/// <summary>
		/// When set by a derived class, HandleSudoPrompt builds its prompt and done markers from
		/// this value.
		/// </summary>
		protected string SudoToken;

		public abstract bool IsRunning { get; }

		protected abstract void InitializeProcess(ZalmeZa.Commands.CommandLineAction action, VisualGDBExtensibility.CommandFlags flags, bool dontCreatePty);
		public abstract void WriteBytes(byte[] data, int count = -1);
		public abstract void WaitForExit();
		public abstract void Terminate();
		public abstract void Dispose();

		/// <summary>
		/// Bit 1 of the flags means a terminal was requested; only then does SendInterrupt write
		/// Ctrl+C (0x03).
		/// </summary>
		public bool HasTerminal => 0 != ((int)flags & 1);

		private object textLock = new object();
		private LineSplitter stdoutSplitter = new LineSplitter();
		/// <summary>
		/// One splitter per stream, so an unfinished stdout line is never joined with stderr text.
		/// </summary>
		private LineSplitter stderrSplitter = new LineSplitter();
		private ChannelDecoder stdoutDecoder = new ChannelDecoder();
		private ChannelDecoder stderrDecoder = new ChannelDecoder();
		/// <summary>
		/// captureLock guards the capture buffer, while textLock serializes dispatch so concurrent
		/// stdout and stderr reads cannot interleave inside the splitters.
		/// </summary>
		private object captureLock = new object();

		public CommandSessionBase(ExecutionContext distro, ZalmeZa.Commands.CommandLineAction action, VisualGDBExtensibility.CommandFlags flags, ILineListener listener, bool dontCreatePty = false)
		{
			this.flags = flags;
			Distro = distro;
			LineListener = listener;
			InitializeProcess(action, flags, dontCreatePty);
		}

		public CommandSessionBase(ExecutionContext distro, ZalmeZa.Commands.CommandLineAction action, VisualGDBExtensibility.CommandFlags flags, DeviceTarget target, bool dontCreatePty = false)
		{
			Distro = distro;
			this.flags = flags;
			PipeReceiver = target;
			// The target learns of this session before the process is initialized.
			PipeReceiver?.PipeCreated(this);
			InitializeProcess(action, flags, dontCreatePty);
		}

		public CommandSessionBase(ExecutionContext distro, ZalmeZa.Commands.CommandLineAction action, VisualGDBExtensibility.CommandFlags flags, CommandSessionTarget sink, bool dontCreatePty = false)
		{
			this.flags = flags;
			Distro = distro;
			OutputSink = sink;
			InitializeProcess(action, flags, dontCreatePty);
		}

		public int? ExitCode { get => exitCode; protected set => exitCode = value; }

		public void WriteText(string text) => WriteBytes(Encoding.UTF8.GetBytes(text));

		public bool SendInterrupt()
		{
			if (HasTerminal)
			{
				WriteBytes(new byte[] { 0x03 });
				return true;
			}
			return false;
		}

		public void WriteLine(string text) => WriteBytes(Encoding.UTF8.GetBytes(text + "\n"));

		public void SendLine(string line) => WriteLine(line);

		public bool Interrupt() => SendInterrupt();

		public bool IsAttached => IsRunning;

		public void OnCommandFinished()
		{
		}

		public void ReportProgress(string text)
		{
		}

		/// <summary>
		/// While capture is active, decoded text goes only into the buffer and is held back from
		/// the pipe receiver and listener; OutputSink always gets the raw bytes.
		/// </summary>
		protected void OnDataReceived(byte[] data, int count, bool isError)
		{
			var text = (isError ? stderrDecoder : stdoutDecoder).Decode(data, 0, count);

			bool didAdd = false;
			lock (captureLock)
				if (capture != null)
				{
					capture.Append(text);
					didAdd = true;
				}

			// Only the first count bytes are passed on, since the read buffer may be larger.
			OutputSink?.OnData(MeldeTia.Tools.DataExtensions.Slice(data, 0, count));
			if (!didAdd)
				DispatchText(text, isError);
		}

		/// <summary>
		/// Stdout is tagged SwitchState.On and stderr Off; the pipe receiver gets text chunks as
		/// they come, the listener gets only complete lines with a trailing '\r' removed.
		/// </summary>
		protected void DispatchText(string text, bool isError)
		{
			lock (textLock)
			{
				if (PipeReceiver != null)
					PipeReceiver.TextReceived(text, isError ? SwitchState.Off : SwitchState.On);

				if (LineListener != null)
				{
					foreach (var line in (isError ? stderrSplitter : stdoutSplitter).SplitLines(text))
						LineListener.LineReceived(this, isError ? SwitchState.Off : SwitchState.On, line.TrimEnd('\r'));
				}
			}
		}

		/// <summary>
		/// Delivers text still held after the last newline, so unterminated output is not lost;
		/// empty or null leftovers are skipped.
		/// </summary>
		protected void FlushPartialLines()
		{
			if (LineListener != null)
			{
				var line = stdoutSplitter.TakePartialLine()?.TrimEnd('\r');
				if (!string.IsNullOrEmpty(line))
					LineListener.LineReceived(this, SwitchState.On, line);

				line = stderrSplitter.TakePartialLine()?.TrimEnd('\r');
				if (!string.IsNullOrEmpty(line))
					LineListener.LineReceived(this, SwitchState.Off, line);
			}
		}

		/// <summary>
		/// From here OnDataReceived buffers text instead of dispatching it until TakeCapturedOutput
		/// is called.
		/// </summary>
		protected void EnableCapture() => capture = new StringBuilder();

		public string CapturedOutput
		{
			get
			{
				if (capture == null)
					return null;
				lock (captureLock)
					return capture.ToString();
			}
		}

		/// <summary>
		/// Returns the buffered text and switches capturing off in one step, so later data flows to
		/// DispatchText; gives null if capture was already off.
		/// </summary>
		public string TakeCapturedOutput()
		{
			lock (captureLock)
				return System.Threading.Interlocked.Exchange<StringBuilder>(ref capture, null)?.ToString();
		}

		/// <summary>
		/// Waits up to 5 s for the token, answers each password prompt marker found, then forwards
		/// the command's output after the done marker; throws when no done marker appears.
		/// </summary>
		public void HandleSudoPrompt()
		{
			if (SudoToken == null)
				return;

			using (var context = new VisualGDB.Common_GUI.WPF.ConditionWaitContext
			{
				Text = "Waiting for sudo prompt...",
				TimeLimit = 5000,
				IsCompleted = () => CapturedOutput.Contains(SudoToken),
			})
			{
				AppHost.WaitFor(context);
			}

			string oldText = CapturedOutput;
			// The CRLF form matches terminal output and the trimmed form plain LF output; CRLF is
			// tried first when locating the marker below.
			string doneLine = "VisualGDB_SudoDone_" + SudoToken + "\r\n";
			string passwordPrompt = "VisualGDB_SudoPassword_" + SudoToken;
			string doneLineTrimmed = doneLine.Replace("\r", "");
			int searchOffset = 0;

			for (int pass = 0; ; pass++)
			{
				// searchOffset moves past each answered prompt, so a prompt is answered once; the
				// loop ends when no newer prompt follows.
				searchOffset = oldText.IndexOf(passwordPrompt, searchOffset);
				if (searchOffset < 0)
					break;

				searchOffset += passwordPrompt.Length;
				// The saved password is tried only on the first pass; a second prompt means it was
				// rejected, so the user is asked and cancelling throws OperationCanceledException.
				string password = pass == 0 ? Distro.SavedPassword : null;

				if (password == null)
					AppHost.Invoke(() =>
					{
						if (!VisualGDB.WPF.PasswordRequestWindow.AskForPassword(new VisualTTY.SSHConnectionSettings { UserName = Environment.UserName, HostName = "Linux Subsystem" }, ref password, false, null))
							throw new OperationCanceledException();
					});
				WriteText(password + "\n");

				using (var context = new VisualGDB.Common_GUI.WPF.ConditionWaitContext
				{
					Text = "Waiting for sudo confirmation...",
					TimeLimit = 5000,
					IsCompleted = () =>
					{
						var text = CapturedOutput;
						if (text.Contains(doneLine) || text.Contains(doneLineTrimmed))
						{
							// The password is saved only after sudo printed the done marker, i.e.
							// it was accepted.
							Distro.SavedPassword = password;
							return true;
						}

						if (text.IndexOf(passwordPrompt, searchOffset) != -1)
							return true;
						return false;
					},
				})
				{
					AppHost.WaitFor(context);
				}

				oldText = CapturedOutput;
			}

			var newText = TakeCapturedOutput();
			if (newText == null)
				throw new Exception("Failed to get captured output");

			int index = newText.IndexOf(doneLine);
			if (index != -1)
			{
				// Text after the marker is the command's own output and is dispatched as stdout.
				DispatchText(newText.Substring(index + doneLine.Length), false);
				return;
			}

			index = newText.IndexOf(doneLineTrimmed);
			if (index != -1)
			{
				DispatchText(newText.Substring(index + doneLineTrimmed.Length), false);
				return;
			}

			throw new Exception("Sudo failed. Please check the password.");
		}

		/// <summary>
		/// Keeps the unterminated tail between calls: SplitLines("ab\ncd") returns ["ab"] and keeps
		/// "cd", then SplitLines("e\n") returns ["cde"].
		/// </summary>
		private class LineSplitter
		{
			private string partialLine;

			public string[] SplitLines(string text)
			{
				var result = new List<string>();

				for (int start = -1; ;)
				{
					int clearStart = start + 1;
					start = text.IndexOf('\n', clearStart);
					if (start == -1)
					{
						partialLine += text.Substring(clearStart);
						break;
					}
					result.Add(partialLine + text.Substring(clearStart, start - clearStart));
					partialLine = "";
				}

				return result.ToArray();
			}

			internal string TakePartialLine()
			{
				var result = partialLine;
				partialLine = "";
				return result;
			}
		}
	}

	/// <summary>
	/// Emits mkdir -p for the parent of each path at most once per script, so many files in one
	/// folder produce a single mkdir.
	/// </summary>
	private class DirectoryCreator
	{
		private HashSet<string> createdDirectories = new HashSet<string>();

		public void EnsureDirectory(StreamWriter writer, string path)
		{
			string item = PathUtil2.ParentDirectory(path);
			if (!createdDirectories.Contains(item))
			{
				createdDirectories.Add(item);
				writer.WriteLine("mkdir -p " + QuoteShellArgument(item));
			}
		}
	}

	public interface CommandSessionTarget
	{
		/// <summary>
		/// Receives the raw output bytes of a session, unaffected by capturing.
		/// </summary>
		void OnData(byte[] data);
		void OnExit(int? exitCode);
	}
}
