using System;
using ZalmeZa.Commands;
using System.Collections.Generic;
using Dravidor.GUI.Portable.Legacy;

/// <summary>
/// One step of an installation that ProgramRunner.InstallPackages runs: a command with a name
/// (shown as the step's task), an optional check that skips it, commands that repair a failure
/// and a callback once it succeeded.
/// </summary>
public class ActionStep
{
	public readonly string Name;
	public readonly CommandLineAction Command;

	/// <summary>
	/// Returns true when the step's result is already in place.
	/// </summary>
	public Func<IItemizedProgressReporter, bool> IsAlreadyDone;

	/// <summary>
	/// Given the exit code and output lines of the failed command, returns commands to run
	/// instead.
	/// </summary>
	public Func<int, string[], IEnumerable<CommandLineAction>> RecoveryActions;

	public Action<IItemizedProgressReporter> OnCompleted;

	public ActionStep(string name, CommandLineAction command)
	{
		Name = name;
		Command = command;
	}

	public override string ToString() => Name;
}
