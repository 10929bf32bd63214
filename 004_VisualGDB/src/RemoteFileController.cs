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

	public void RunScriptFile(string path, Action<string, SwitchState> onLine)
	{
		var output = _Runner.RunCommand("sh", Quote(path), null, null, -1, CommandFlags.None, (line, type) => onLine?.Invoke(line, type == OutputLineType.Error ? SwitchState.Off : SwitchState.On));
		if (output.ExitCode != 0)
			throw new Exception(string.Format("{0} exited with code {1}", path, output.ExitCode));
	}
}
