/*
 * Describes a command launch: command line, target id, working directory and optional environment
 * changes. It can write these out as a batch or shell script, extend the command line, or turn
 * them into a CommandLineAction whose remote host is parsed from the target id.
 */
using System;
using System.Linq;
using System.IO;
using ZalmeZa.Commands;
using ZalmeZa.Documents;

public struct LaunchSpec
{
	public readonly string CommandText;
	public readonly string TargetId;
	public readonly string WorkingDirectory;
	public readonly ModifiedEnvirionment Environment;

	public LaunchSpec(string entireCommandLine, DocumentPath targetPath, ModifiedEnvirionment env = null) : this(entireCommandLine, targetPath.TargetID, targetPath.FullPath, env) { }

	public LaunchSpec(string entireCommandLine, string targetId, string workingDir, ModifiedEnvirionment env = null)
	{
		CommandText = entireCommandLine;
		TargetId = targetId;
		WorkingDirectory = workingDir;
		Environment = env;
	}

	/// <summary>
	/// Returns the first token from KeyValueSplitter.SplitArguments, or null when that returns null
	/// or no tokens.
	/// </summary>
	public string ExecutableName { get { var arr = KeyValueSplitter.SplitArguments(CommandText); return (arr == null) ? null : arr.FirstOrDefault(); } }

	public DocumentPath Document { get { return new DocumentPath(WorkingDirectory, TargetId); } }

	public void WriteScript(StreamWriter w, bool useWindowsBatchStyle)
	{
		var dir = WorkingDirectory;
		if (useWindowsBatchStyle)
		{
			w.WriteLine("@echo off");
			// Batch style turns forward slashes into backslashes, so "src/app" becomes "src\app".
			dir = dir?.Replace('/', '\\');
		}
		// A null or empty directory writes no cd line.
		if (!string.IsNullOrEmpty(dir))
			w.WriteLine("cd \"" + dir + "\"");
		var env = Environment?.Records;
		// Records with an empty name are skipped. Batch style writes an unquoted set line, while
		// shell style quotes the value after export.
		if (env != null)
			foreach (var x in env)
				if (!string.IsNullOrEmpty(x.VariableName))
					if (useWindowsBatchStyle)
						w.WriteLine("set " + x.VariableName + "=" + x.Value);
					else
						w.WriteLine("export " + x.VariableName + "=\"" + x.Value + "\"");
		w.WriteLine(CommandText);
	}

	public override string ToString() { return CommandText; }

	/// <summary>
	/// MemberwiseClone makes a shallow copy, so the clone shares the same Environment object.
	/// </summary>
	public LaunchSpec Clone() { return (LaunchSpec)MemberwiseClone(); }

	public LaunchSpec WithArguments(string moreParams, bool prepareSpaces)
	{
		// When prepareSpaces is true, the text is appended after a space, so "gdb" plus "-q" gives
		// "gdb -q". When it is false, moreParams replaces the command text.
		return new LaunchSpec(prepareSpaces ? CommandText + " " + moreParams : moreParams, TargetId, WorkingDirectory, Environment);
	}

	public CommandLineAction ToCommandLineAction()
	{
		string err;
		return new CommandLineAction
		{
			Command = null,
			Arguments = CommandText,
			RemoteHost = RemoteHostSettings.TryParseURL(null, TargetId, out err),
			Environment = this.Environment?.ToCanonicalType(),
			WorkingDirectory = WorkingDirectory
		};
	}
}
