using System.Linq;
using ZalmeZa.Commands;

/// <summary>
/// How an interactive console tool (the XSCT shell) is started: its program, working directory,
/// the variables added to its environment ("NAME=VALUE" each) and the file that logs the session.
/// </summary>
public class ToolInvocation
{
	public readonly string Executable;
	public readonly string WorkingDirectory;
	public readonly string[] Environment;
	public readonly string LogFile;

	public ToolInvocation(string executable, string workingDirectory, string[] environment, string logFile)
	{
		Executable = executable;
		WorkingDirectory = workingDirectory;
		Environment = environment ?? new string[0];
		LogFile = logFile;
	}

	/// <summary>
	/// The process, not started yet, with its input and output redirected.
	/// </summary>
	public RunOptions CreateProcess()
	{
		var env = new ModifiedEnvirionment();
		env.Records.AddRange(Environment.Select(ModifiedEnvirionment.Record.FromString));
		return new RunOptions(Executable, "", WorkingDirectory, env, null, null, RunOptions.OutputFraming.Lines, LogFile, null);
	}
}
