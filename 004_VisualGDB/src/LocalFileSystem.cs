/*
 * Runs commands and copies files on this computer for code that addresses a connection target.
 * StartProcess and StartPipeProcess both turn a bare shell line into an sh invocation, start a
 * RunOptions process and hand it back as the channel, or null when it cannot start. RunCopyScript
 * writes each queued file to a path resolved with MapPath and reports progress in KiB. PackArchive
 * runs tar and turns its output into an error text. The remaining members read, copy and locate
 * files directly through System.IO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDBExtensibility;
using ZalmeZa.Building;

/// <summary>
/// This computer as a command target: commands run as local processes (<see cref="RunOptions"/>)
/// and "remote" paths are paths of the local file system.
/// </summary>
public class LocalFileSystem : ConnectionTarget
{
	/// <summary>
	/// An action with no program is a shell command line (as an SSH host runs it): here it runs
	/// under /bin/sh -c.
	/// </summary>
	static void ShellLineToCommand(ref string command, ref string arguments)
	{
		// Only a call with no program but a non-empty argument line is rewritten; otherwise both
		// values stay as given.
		if (!string.IsNullOrEmpty(command) || string.IsNullOrEmpty(arguments))
			return;
		command = "/bin/sh";
		// Each single quote closes the quoted text, adds an escaped quote and reopens it, so echo
		// 'a' becomes -c 'echo '\''a'\'''.
		arguments = "-c '" + arguments.Replace("'", "'\\''") + "'";
	}

	public CommandChannel StartProcess(ILineListener listener, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, CommandFlags flags)
	{
		ShellLineToCommand(ref command, ref arguments);
		var process = new RunOptions(command, arguments, workingDirectory, environment, listener, null, RunOptions.OutputFraming.Lines, null, null);
		try
		{
			process.Start();
		}
		catch
		{
			// A process that fails to start is disposed here and reported to the caller as null
			// rather than as an exception.
			process.Dispose();
			return null;
		}
		return process;
	}

	public IPipedProcess StartPipeProcess(DeviceTarget target, string command, string arguments, string workingDirectory, ZalmeZa.Commands.ExpandedEnvironment environment, CommandFlags flags)
	{
		ShellLineToCommand(ref command, ref arguments);
		var process = new RunOptions(command, arguments, workingDirectory, environment, target, RunOptions.Flags.Default);
		try
		{
			process.Start();
		}
		catch
		{
			process.Dispose();
			return null;
		}
		return process;
	}

	static string MapPath(string baseDirectory, string remotePath)
	{
		// With no base directory, a relative remote path resolves against the current directory of
		// this process.
		if (string.IsNullOrEmpty(baseDirectory))
			return Path.GetFullPath(remotePath);
		return Path.GetFullPath(Path.Combine(baseDirectory, remotePath));
	}

	public bool RunCopyScript(string baseDirectory, IEnumerable<FileMapping> files, IEnumerable<MemoryUploadedFile> memoryFiles, OutputLineHandler output, BoundsChangedHandler progress = null, TransferErrorHandler errorHandler = null)
	{
		// File mappings and in-memory files go into one list so that both are copied and counted
		// in a single pass.
		var all = files.EnsureNotNull().Cast<QueuedUploadedFile>().Concat(memoryFiles.EnsureNotNull()).ToList();
		// Lengths that cannot be read count as 0 in the total. The total is divided once, while
		// doneKiB rounds each file down on its own, so files of 3000 and 500 bytes give a total of
		// 3 KiB but a done count of 2.
		long totalKiB = all.Sum(f => SafeLength(f)) / 1024, doneKiB = 0;
		bool succeeded = true;

		for (int i = 0; i < all.Count; i++)
		{
			var file = all[i];
			try
			{
				string destination = MapPath(baseDirectory, file.RemotePath);
				// Missing parent directories of the destination are created first, since
				// File.Create does not create them.
				Directory.CreateDirectory(Path.GetDirectoryName(destination));
				long length = file.Length;
				using (var stream = File.Create(destination))
					file.CopyTo(stream, null, length, null, null);
				doneKiB += length / 1024;
			}
			catch (Exception ex)
			{
				// A failed file marks the whole copy as failed, but the loop goes on with the next
				// file.
				succeeded = false;
				output?.Invoke(string.Format("Cannot copy {0}: {1}", file.DisplayName, ex.Message), OutputLineType.Error);
				errorHandler?.Invoke(file.LocalPath, ex);
			}
			// Progress is reported after every file, failed or not, as files done, file count, KiB
			// done and KiB total.
			progress?.Invoke(i + 1, all.Count, doneKiB, totalKiB);
		}

		return succeeded;
	}

	static long SafeLength(QueuedUploadedFile file)
	{
		try
		{
			return file.Length;
		}
		catch
		{
			return 0;
		}
	}

	public bool PackArchive(string directory, string resultFile, string mode, out string error, OutputLineHandler output)
	{
		var lines = new List<string>();
		// Tar runs with the packed directory as its working directory, so the result path is made
		// absolute first. A mode of "cz" gives the switch -czf.
		using (var process = new RunOptions("tar", string.Format("-{0}f \"{1}\" -C \"{2}\" .", mode, Path.GetFullPath(resultFile), directory), directory, null, null, null, RunOptions.OutputFraming.Lines, null, null))
		{
			process.LineReceived += (state, line) =>
			{
				lock (lines)
					lines.Add(line);
				// Each line is kept for the error text and also forwarded; lines delivered with
				// state Off are passed on as errors.
				output?.Invoke(line, state == SwitchState.Off ? OutputLineType.Error : OutputLineType.Raw);
			};
			try
			{
				process.Start();
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
			process.WaitForExit();
			if (process.ExitCode != 0)
			{
				error = string.Join("\n", lines.ToArray());
				// A failing tar that printed nothing still gets an error text naming its exit
				// code.
				if (error == "")
					error = "tar exited with code " + process.ExitCode;
				return false;
			}
		}

		error = null;
		return true;
	}

	public byte[] ReadFileHeader(string remotePath, int bytesToRead)
	{
		var result = new byte[bytesToRead];
		// FileShare.ReadWrite lets the header be read while another process still has the file
		// open for writing.
		using (var stream = File.Open(remotePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
		{
			int done = 0;
			// Read may return fewer bytes than asked, so reading repeats until the buffer is full;
			// reaching end of file first throws.
			while (done < bytesToRead)
			{
				int count = stream.Read(result, done, bytesToRead - done);
				if (count <= 0)
					throw new Exception("Cannot read file header from " + remotePath);
				done += count;
			}
		}
		return result;
	}

	public bool TryCopyFromLinux(string remotePath, string windowsPath, out string error, SimpleProgressHandler progress = null)
	{
		try
		{
			File.Copy(remotePath, windowsPath, true);
			long length = new FileInfo(windowsPath).Length;
			// The copy is reported once, with the copied length as both done and total.
			progress?.Invoke(length, length);
			error = null;
			return true;
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return false;
		}
	}

	/// <summary>
	/// Trailing separators are trimmed, so "/tmp/" becomes "/tmp".
	/// </summary>
	public string TempDirectory => Path.GetTempPath().TrimEnd('\\', '/');

	public ExpectedEnvironmentStyle ExpectedStyle => ExpectedEnvironmentStyle.Expanded;

	public void Dispose()
	{
	}
}
