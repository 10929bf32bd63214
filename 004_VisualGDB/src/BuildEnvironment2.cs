using System;
using ZalmeZa.Commands;

/// <summary>
/// The log of a running configure/build step (BuildLogManager.ConfigureOperation): output lines
/// and exceptions go into the step's build log.
/// </summary>
public interface BuildEnvironment2
{
	void WriteLine(string line, bool isError, CommandLineAction action = null);

	void ReportException(Exception ex, string title, bool createMessage, ILifetimeHandle scope = null);
}
