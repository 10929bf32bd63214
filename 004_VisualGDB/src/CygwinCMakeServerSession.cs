using System;
using ZalmeZa.Commands;
using VisualGDBExtensibility;

/// <summary>
/// A CMake server run by a Cygwin toolchain's CMake on this computer: CMake and the socat client
/// that connects to its socket run in the toolchain's bash (its login shell, as Cygwin builds
/// run), with the socket under /tmp.
/// </summary>
public class CygwinCMakeServerSession : CMakeServerSession
{
	readonly string cygwinRoot;
	readonly CommandRunner2 runner = CommandRunner2.CreateLocal();

	public CygwinCMakeServerSession(string cygwinRoot, string command, ModifiedEnvirionment env) : base(command, env, "/tmp")
	{
		this.cygwinRoot = cygwinRoot;
	}

	/// <summary>
	/// The command as bash runs it: backslashes doubled before quotes are escaped, so a quote
	/// added for the shell is not doubled again.
	/// </summary>
	CommandLineAction InBash(CommandLineAction action)
	{
		string commandLine = action.Command + " " + (action.Arguments ?? "");
		return new CommandLineAction()
		{
			Command = cygwinRoot + @"\bin\bash.exe",
			Arguments = "--login -c \"" + commandLine.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
			Environment = action.Environment,
		};
	}

	protected override bool RunCommandSucceeds(string command, string arguments)
	{
		var action = InBash(new CommandLineAction() { Command = command, Arguments = arguments });
		return runner.RunCommand(action.Command, action.Arguments, null, null, -1, CommandFlags.None, null).Success;
	}

	internal override CommandChannel StartChannel(CommandLineAction action)
	{
		return runner.StartProcessFromAction(this, InBash(action), CommandFlags.DoNotUseCmdExe);
	}

	public override void Dispose()
	{
		base.Dispose();
		runner.Dispose();
	}
}
