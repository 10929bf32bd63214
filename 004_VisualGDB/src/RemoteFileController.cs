using System;
using VisualGDBExtensibility;
using ZalmeZa.Building;

/// <summary>
/// The file system of a remote target as <see cref="IFileTransferer"/>, through shell commands that
/// its runner starts there (test, mkdir, rm, sh).
/// </summary>
public class RemoteFileController : IFileTransferer
{
	readonly CommandRunner2 _Runner;

	public RemoteFileController(CommandRunner2 runner)
	{
		_Runner = runner;
	}

	static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

	public bool FileExists(string path) => _Runner.RunCommand("test", "-f " + Quote(path)).ExitCode == 0;

	public bool DirectoryExists(string path) => _Runner.RunCommand("test", "-d " + Quote(path)).ExitCode == 0;

	public void CreateDirectory(string path) => _Runner.RunCommandChecked("mkdir", "-p " + Quote(path));

	public void DeleteFile(string path) => _Runner.RunCommandChecked("rm", "-f " + Quote(path));

	public void MoveFile(string oldPath, string newPath) => _Runner.RunCommandChecked("mv", "-f " + Quote(oldPath) + " " + Quote(newPath));

	static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// The modification time and size come from stat (seconds since 1970, UTC; bytes).
	/// </summary>
	public RemoteFileInfo GetFileInfo(string path)
	{
		var result = _Runner.RunCommand("stat", "-c '%Y %s' " + Quote(path));
		long seconds, size = 0;
		string[] fields = result.OutputLines != null && result.OutputLines.Count > 0 ? result.OutputLines[0].Trim().Split(' ') : new string[0];
		if (result.ExitCode != 0 || fields.Length == 0 || !long.TryParse(fields[0], out seconds))
			return new RemoteFileInfo { ModifiedTime = DateTime.MinValue };
		if (fields.Length > 1)
			long.TryParse(fields[1], out size);
		return new RemoteFileInfo { ModifiedTime = UnixEpoch.AddSeconds(seconds), Size = size };
	}

	/// <summary>
	/// touch -d @seconds: the time is kept to the second, as stat reports it.
	/// </summary>
	public void SetModifiedTime(string path, DateTime modifiedTime)
	{
		long seconds = (long)(modifiedTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
		_Runner.RunCommandChecked("touch", "-m -d @" + seconds + " " + Quote(path));
	}

	public void RunScriptFile(string path, Action<string, SwitchState> onLine)
	{
		var output = _Runner.RunCommand("sh", Quote(path), null, null, -1, CommandFlags.None, (line, type) => onLine?.Invoke(line, type == OutputLineType.Error ? SwitchState.Off : SwitchState.On));
		if (output.ExitCode != 0)
			throw new Exception(string.Format("{0} exited with code {1}", path, output.ExitCode));
	}
}
