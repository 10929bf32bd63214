using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

namespace GardaTec.Terminal
{
	/// <summary>
	/// A smart-terminal command run on this computer by its shell (cmd.exe on Windows, /bin/sh
	/// elsewhere), in its working directory and with its environment changes applied in order (a
	/// value may name a variable's earlier value as %NAME%). What it prints to standard output and
	/// error comes through OutputStream.
	/// </summary>
	public class LocalTerminalSession : IPresentableTerminalSession
	{
		static readonly Regex VariableReference = new Regex("%([^%]+)%");

		readonly Process _Process;
		readonly Action _OnDisposed;
		bool _Disposed;

		public TerminalSessionSetup Setup { get; }

		LocalTerminalSession(Process process, TerminalSessionSetup setup, Action onDisposed)
		{
			_Process = process;
			Setup = setup;
			_OnDisposed = onDisposed;
		}

		/// <summary>
		/// Starts the request's command. The setup names the original request when the command runs
		/// on its behalf (a script written for it), else the request itself; onDisposed (null: none)
		/// runs once the session is disposed.
		/// </summary>
		public static LocalTerminalSession Start(TerminalCommandRequest request, Action onDisposed, TerminalProcessRequest original)
		{
			var command = request.ProcessRequest;
			bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
			// cmd.exe /s runs what is between the outer quotes as it is; /bin/sh gets the command as
			// one argument. Either shell sends the errors of the whole command line to its output.
			var startInfo = windows
				? new ProcessStartInfo("cmd.exe", "/s /c \"(" + command.CommandLine + ") 2>&1\"")
				: new ProcessStartInfo("/bin/sh", "-c " + ShellLauncher.QuoteArgument("exec 2>&1; " + command.CommandLine));
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
			startInfo.RedirectStandardInput = true;
			startInfo.RedirectStandardOutput = true;
			if (command.WorkingDirectory.IsValid)
				startInfo.WorkingDirectory = command.WorkingDirectory.FullPath;
			foreach (var record in (command.Environment?.Records).EnsureNotNull())
			{
				if (!string.IsNullOrEmpty(record?.VariableName))
					startInfo.EnvironmentVariables[record.VariableName] = VariableReference.Replace(record.Value ?? "", m => startInfo.EnvironmentVariables[m.Groups[1].Value] ?? "");
			}

			var shown = original ?? command;
			var process = Process.Start(startInfo);
			return new LocalTerminalSession(process, new TerminalSessionSetup(shown, shown.WorkingDirectory + "> " + shown.CommandLine), onDisposed);
		}

		public Stream OutputStream => _Process.StandardOutput.BaseStream;

		public Stream InputStream => _Process.StandardInput.BaseStream;

		/// <summary>
		/// The command reads and writes through pipes, which have no terminal size.
		/// </summary>
		public void SendTerminalSize(TerminalDimensions size)
		{
		}

		public int? TryWait(int timeout)
		{
			if (!_Process.WaitForExit(timeout))
				return null;
			return _Process.ExitCode;
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			try
			{
				if (!_Process.HasExited)
					_Process.Kill();
			}
			catch (InvalidOperationException)
			{
			}
			_Process.Dispose();
			_OnDisposed?.Invoke();
		}
	}
}
