using System;
using ZalmeZa.Commands;

/// <summary>
/// A command-line action that ended with a non-zero exit code: the action, the host it ran on, what
/// failed, its output and its exit code, and the help article about the failure, if there is one.
/// Once the failure has been reported to the user, the action runners stop the operation quietly
/// (as a cancellation).
/// </summary>
public class OperationCancelledMarker : Exception
{
	public readonly CommandLineAction Action;
	public readonly RemoteHostSettings Host;
	public readonly string[] Output;
	public readonly int ExitCode;
	public readonly HelpTopics.HelpTopic? HelpTopic;

	public OperationCancelledMarker(CommandLineAction action, RemoteHostSettings host, string message, string[] output, int? exitCode, HelpTopics.HelpTopic? helpTopic = null)
		: base(string.Format("{0} (exit code {1})", message ?? "Command failed", exitCode ?? -1))
	{
		Action = action;
		Host = host;
		Output = output ?? new string[0];
		// A process whose exit code could not be read counts as failed with -1.
		ExitCode = exitCode ?? -1;
		HelpTopic = helpTopic;
	}
}
