using System.Collections.Generic;
using Dravidor.PropertyEngine;
using ZalmeZa.Commands;

/// <summary>
/// What the rules that rewrite a build script for one target know about it: the target's name,
/// the statement that defines it (and the statements it depends on), where it was called from,
/// the machine and directory of the script, and the variables of its type definition.
/// </summary>
public struct IRewriteLogger
{
	public string Name;
	public TargetBacktraceEntry[] Backtrace;
	public StatementReference Statement;
	public StatementReference[] Dependencies;
	public RemoteHostSettings RemoteHost;
	public string BaseDirectory;
	public Dictionary<string, string> Variables;

	public IRewriteLogger(string name, TargetBacktraceEntry[] backtrace, StatementReference statement, StatementReference[] dependencies, RemoteHostSettings remoteHost, string baseDirectory, Dictionary<string, string> variables)
	{
		Name = name;
		Backtrace = backtrace;
		Statement = statement;
		Dependencies = dependencies;
		RemoteHost = remoteHost;
		BaseDirectory = baseDirectory;
		Variables = variables;
	}
}
