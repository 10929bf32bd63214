/*
 * Runs ProgramRunner's InstallPackages and ExecuteAndCaptureOutput with real /bin/sh commands,
 * with AppHost.ActionRunner swapped for a console runner that writes into a Sink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using ZalmeZa.Commands;

/// <summary>
/// ProgramRunner: the installation steps that the SDK and package setups run (git clones, pip
/// installs) under the console action runner.
/// </summary>
// These tests set the process-wide action runner and data folder, so they do not run side by side.
[Collection("AppHost")]
public class ProgramRunnerTests
{
	/// <summary>
	/// Collects the lines the console runner writes; the lock serialises Add in case lines are
	/// written from more than one thread.
	/// </summary>
	class Sink : ILineSink
	{
		public readonly List<string> Lines = new List<string>();
		public void WriteMessage(string line) { lock (Lines) Lines.Add(line); }
		public void OnFinished() { }
	}

	/// <summary>
	/// Wraps a script in /bin/sh -c; the script is put in double quotes but not escaped, so it must
	/// contain no double quotes itself.
	/// </summary>
	static CommandLineAction Shell(string script) => new CommandLineAction { Command = "/bin/sh", Arguments = "-c \"" + script + "\"" };

	/// <summary>
	/// The finally block puts back the previous runner even if body throws, so later tests in the
	/// AppHost collection see the original.
	/// </summary>
	static T WithConsoleRunner<T>(Sink sink, Func<T> body)
	{
		var previous = AppHost.ActionRunner;
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(sink, null);
		try
		{
			return body();
		}
		finally
		{
			AppHost.ActionRunner = previous;
		}
	}

	[Fact]
	public void InstallPackagesSkipsDoneStepsRecoversAFailedOneAndRunsTheRest()
	{
		var sink = new Sink();
		var output = new List<string>();
		var completed = new List<string>();
		var steps = new[]
		{
			new ActionStep("done", Shell("echo never")) { IsAlreadyDone = r => true },
			new ActionStep("clone", Shell("echo cloning; exit 3"))
			{
				RecoveryActions = (code, lines) => code == 3 && lines.Contains("cloning") ? new[] { Shell("echo recovered") } : null,
				OnCompleted = r => completed.Add("clone"),
			},
			new ActionStep("install", Shell("echo installed")) { OnCompleted = r => completed.Add("install") },
		};

		WithConsoleRunner(sink, () =>
		{
			ProgramRunner.InstallPackages(steps, "Installing", "Installation failed", false, (line, reporter) => output.Add(line));
			return 0;
		});

		// The done step is skipped, so "never" is not printed; clone prints "cloning" and exits
		// with 3, its recovery prints "recovered", then install runs.
		Assert.Equal(new[] { "cloning", "recovered", "installed" }, output.ToArray());
		Assert.Equal(new[] { "clone", "install" }, completed.ToArray());
	}

	[Fact]
	public void ExecuteAndCaptureOutputReturnsTheLinesOfTheCommand()
	{
		string[] lines = WithConsoleRunner(new Sink(), () => ProgramRunner.ExecuteAndCaptureOutput(Shell("echo one; echo two"), "Querying", "Query failed"));
		Assert.Equal(new[] { "one", "two" }, lines);
	}
}
