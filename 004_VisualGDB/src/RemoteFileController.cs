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

	/// <summary>
	/// The modification time comes from stat (seconds since 1970, UTC).
	/// </summary>
	public RemoteFileInfo GetFileInfo(string path)
	{
		var result = _Runner.RunCommand("stat", "-c %Y " + Quote(path));
		long seconds;
		if (result.ExitCode != 0 || result.OutputLines == null || result.OutputLines.Count == 0 || !long.TryParse(result.OutputLines[0].Trim(), out seconds))
			return new RemoteFileInfo { ModifiedTime = DateTime.MinValue };
		return new RemoteFileInfo { ModifiedTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds) };
	}

	public void RunScriptFile(string path, Action<string, SwitchState> onLine)
	{
		var output = _Runner.RunCommand("sh", Quote(path), null, null, -1, CommandFlags.None, (line, type) => onLine?.Invoke(line, type == OutputLineType.Error ? SwitchState.Off : SwitchState.On));
		if (output.ExitCode != 0)
			throw new Exception(string.Format("{0} exited with code {1}", path, output.ExitCode));
	}
}
