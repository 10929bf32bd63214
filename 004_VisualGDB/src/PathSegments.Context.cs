using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// The project context: a loaded project (see ProjectContext4), with the connections to the
/// hosts it builds and runs on, and the output that the work done for it reports to.
/// </summary>
internal partial class PathSegments : ProjectContext4
{
	/// <summary>
	/// What the context is for: a build, debug or other run of the project (Default), or the
	/// configuration of the project while it is loaded or edited (Configuration).
	/// </summary>
	public enum ContextKind
	{
		Default,
		Configuration,
	}

	public readonly ContextKind Kind;
	public readonly ContextFlags Flags;
	/// <summary>
	/// May be null: the lines and commands reported to the context are then dropped.
	/// </summary>
	public readonly ActionRunnerBase Output;
	/// <summary>
	/// The debugger setup chosen instead of the project's own; null for the project's own.
	/// </summary>
	public readonly AlternateDebuggerSetup DebuggerSetup;
	/// <summary>
	/// The project's build variables, $(Name) in paths and command lines: the project directory,
	/// the configuration, the platform and target that the IDE selected, and the variables it
	/// passed on; the subsystems add their own.
	/// </summary>
	public readonly BuildEnvironment BuildEnv = new BuildLogSink();
	readonly ConnectionPool _Connections;

	/// <summary>
	/// The configuration and platform come from what the IDE selected (ideInfo); without it, the
	/// project's own configuration applies.
	/// </summary>
	public PathSegments(VisualGDBProjectSettings2 settings, ConnectionPool connections, ActionRunnerBase output, ContextKind kind, ContextFlags flags, IDELevelProjectInfoForDebugging ideInfo, AlternateDebuggerSetup debuggerSetup = null)
		: base(settings, ideInfo, ideInfo?.ConfigurationNameOverride, ideInfo?.ExplicitPlatformName)
	{
		_Connections = connections;
		Output = output;
		Kind = kind;
		Flags = flags;
		DebuggerSetup = debuggerSetup;

		SetVariable("ProjectDir", ProjectDirectory);
		SetVariable("ConfigurationName", Configuration.ConfigurationName);
		SetVariable("PlatformName", ideInfo?.ExplicitPlatformName);
		SetVariable("TargetPath", ideInfo?.TargetPath);
		SetVariable("DeployDir", ideInfo?.DeploymentDirectory);
		foreach (var kv in PropertyDictionary.ReadPropertyDictionary(ideInfo?.ExtraProjectVariables))
			SetVariable(kv.Key, kv.Value);
	}

	/// <summary>
	/// Takes newer IDE-level info for the same configuration and platform (a context kept in a cache
	/// is not made anew for it): the variables that came from the IDE are set from the new info.
	/// </summary>
	public void SetIDEInfo(IDELevelProjectInfoForDebugging ideInfo)
	{
		IdeInfo = ideInfo;
		SetVariable("TargetPath", ideInfo?.TargetPath);
		SetVariable("DeployDir", ideInfo?.DeploymentDirectory);
		foreach (var kv in PropertyDictionary.ReadPropertyDictionary(ideInfo?.ExtraProjectVariables))
			SetVariable(kv.Key, kv.Value);
	}

	/// <summary>
	/// A value that is not known leaves the variable unset, so that $(Name) stays as it is.
	/// </summary>
	void SetVariable(string name, string value)
	{
		if (value != null)
			BuildEnv.SetVariableValue(name, value);
	}

	public void ReportLine(string text, OutputLineType type)
	{
		Output?.LogMessage(text, type, null);
	}

	public void ClearOutput()
	{
		Output?.ClearOutput();
	}

	/// <summary>
	/// The folders of a ';'-separated search path (such as the linker script include path of an
	/// embedded project) with the project's variables expanded; a relative folder is taken from the
	/// project directory, and empty entries are left out.
	/// </summary>
	public string[] ConvertLinkerScriptIncludePathToList(string searchPath)
	{
		if (string.IsNullOrEmpty(searchPath))
			return new string[0];
		return searchPath.Split(';')
			.Select(p => BuildEnv.ExpandVariables(p.Trim()))
			.Where(p => p != "")
			.Select(p => System.IO.Path.IsPathRooted(p) || ProjectDirectory == null ? p : System.IO.Path.Combine(ProjectDirectory, p))
			.ToArray();
	}

	/// <summary>
	/// Reports a command line that is about to run; its output lines are reported with the same
	/// action, so that they can be told apart.
	/// </summary>
	public void ReportCommand(string commandLine, OutputLineType type, CommandLineAction action)
	{
		Output?.LogMessage(commandLine, type, action);
	}

	/// <summary>
	/// Runs a command of the build and waits for it: the project's variables are expanded in it
	/// (with expandEnvironment also in its environment), and it runs on its own host, or on the
	/// build host when it names none; false when it cannot start or fails.
	/// </summary>
	public bool RunCommandAndWait(CommandLineAction action, BuildMessages2 messages, VisualGDBExtensibility.CommandFlags flags, bool expandEnvironment)
	{
		var expanded = action.ExpandVariables(BuildEnv, expandEnvironment);
		return ProjectBuilder.RunTool(this, GetCommandRunner(expanded.RemoteHost ?? BuildHost, false), expanded, flags);
	}

	/// <summary>
	/// Held while a build runs in a directory that other builds can run in too (a library that
	/// several projects build): waits for them, and stops waiting when the user stops this work.
	/// </summary>
	public IDisposable LockBuildDirectory(string directory) => BuildLock.Acquire(BuildEnv.ExpandVariables(directory), StopEvent, line => ReportLine(line, OutputLineType.Info));

	/// <summary>
	/// Set when the user stops the work done for the project; null when it cannot be stopped.
	/// </summary>
	public EventWaitHandle StopEvent => Output?.GetStopEvent();

	DownloadOptions _VolatileCache;

	/// <summary>
	/// Where uploads that use a local cache (QuickSyncOverwriteTrigger.LocalCache) remember what
	/// they sent: one file for each pair of local and remote directories.
	/// </summary>
	public DownloadOptions VolatileCache => _VolatileCache ?? (_VolatileCache = new DownloadOptions(System.IO.Path.Combine(AppHost.CacheRoot, "SourceTransfers")));

	/// <summary>
	/// A command runner for the host: this computer when the host is not set, an SSH host through
	/// the context's connections otherwise. A lightweight runner suits short commands.
	/// </summary>
	public CommandRunner2 GetCommandRunner(RemoteHostSettings host, bool lightweight)
	{
		if (!RemoteHostSettings.IsValid(host))
			return CommandRunner2.CreateLocal();
		if (_Connections == null)
			throw new InvalidOperationException("The project context has no connections to remote hosts: cannot connect to " + host.HostName);
		return _Connections.Connect(host, lightweight ? ConnectionMode.Lightweight : ConnectionMode.Command, null);
	}

	/// <summary>
	/// A file mask as the rules of a file list give it: a wildcard, with a '-' in front for a
	/// mask that excludes the files it matches. The key matches a file name; the value is true for
	/// an inclusion. For example, "-*.o" gives a regex for "*.o" and false.
	/// </summary>
	public static KeyValuePair<Regex, bool> CreateRegexFromPattern(string pattern, bool ignoreCase)
	{
		bool include = true;
		pattern = (pattern ?? "").Trim();
		if (pattern.StartsWith("-"))
		{
			include = false;
			pattern = pattern.Substring(1);
		}
		return new KeyValuePair<Regex, bool>(WildcardHelper.WildcardToRegex(pattern, ignoreCase), include);
	}
}
