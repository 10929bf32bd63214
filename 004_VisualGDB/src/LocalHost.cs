/*
 * Gives file checks, moves, timestamps and script runs on this computer's own file system, mostly
 * by passing each call straight to System.IO.
 */
using System;
using System.IO;
using System.Threading;

/// <summary>
/// The file system of this computer as <see cref="IFileTransferer"/>; scripts run in the system's
/// shell (cmd.exe on Windows, sh elsewhere).
/// </summary>
public class LocalHost : IFileTransferer
{
	public static readonly LocalHost Instance = new LocalHost();

	public bool FileExists(string path) => File.Exists(path);

	public bool DirectoryExists(string path) => Directory.Exists(path);

	public void CreateDirectory(string path) => Directory.CreateDirectory(path);

	public void DeleteFile(string path) => File.Delete(path);

	public void MoveFile(string oldPath, string newPath) => File.Move(oldPath, newPath);

	/// <summary>
	/// A missing file yields DateTime.MinValue as its modified time rather than an exception.
	/// </summary>
	public RemoteFileInfo GetFileInfo(string path) => File.Exists(path) ? new RemoteFileInfo { ModifiedTime = File.GetLastWriteTimeUtc(path), Size = new FileInfo(path).Length } : new RemoteFileInfo { ModifiedTime = DateTime.MinValue };

	public void SetModifiedTime(string path, DateTime modifiedTime) => File.SetLastWriteTimeUtc(path, modifiedTime);

	public void RunScriptFile(string path, Action<string, SwitchState> onLine)
	{
		bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
		// The script path is quoted and run as cmd.exe /c "path" on Windows or /bin/sh "path"
		// elsewhere, inside the script's own directory.
		using (var process = new RunOptions(windows ? "cmd.exe" : "/bin/sh", (windows ? "/c \"" : "\"") + path + "\"", Path.GetDirectoryName(path), null, null, null, RunOptions.OutputFraming.Lines, null, null))
		{
			if (onLine != null)
				process.LineReceived += (state, line) => onLine(line, state);
			process.Start();
			process.WaitForExit();
			// A non-zero exit code becomes an exception that names the script.
			if (process.ExitCode != 0)
				throw new Exception(string.Format("{0} exited with code {1}", path, process.ExitCode));
		}
	}
}
