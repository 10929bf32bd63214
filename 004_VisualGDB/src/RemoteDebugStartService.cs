using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using ZalmeZa.Commands;

/// <summary>
/// Starts the tools of one debug session for its debug method (IDebugStartService) and ends them
/// when disposed.
/// </summary>
public class RemoteDebugStartService : IDebugStartService, IDisposable
{
	readonly Dictionary<string, string> _SystemDictionary;
	readonly LoadedBSP.ConfiguredMCU _MCU;
	readonly string _TargetPath;
	readonly string _StubLogFile;
	readonly List<AsyncTool> _Tools = new List<AsyncTool>();
	readonly List<CommandRunner2> _Runners = new List<CommandRunner2>();

	public readonly ConfiguredDebugMethod Method;

	/// <summary>
	/// The machine the session's stub runs on; null when it runs on this one.
	/// </summary>
	public readonly IRemoteHostingContext RemoteContext;

	/// <summary>
	/// The system variables are copied; the tools' output also goes to the log file, if one is
	/// given.
	/// </summary>
	public RemoteDebugStartService(Dictionary<string, string> systemVariables, LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod method, string targetPath, IRemoteHostingContext remoteContext, string stubLogFile)
	{
		_SystemDictionary = systemVariables == null ? new Dictionary<string, string>() : new Dictionary<string, string>(systemVariables);
		_MCU = mcu;
		Method = method;
		_TargetPath = targetPath;
		RemoteContext = remoteContext;
		_StubLogFile = stubLogFile;
	}

	public Dictionary<string, string> SystemDictionary => _SystemDictionary;
	public LoadedBSP.ConfiguredMCU MCU => _MCU;
	public string TargetPath => _TargetPath;

	/// <summary>
	/// Starts the tool on this computer with its output kept; a tool that cannot start throws.
	/// </summary>
	public IExternalToolInstance LaunchCommandLineTool(CommandLineToolLaunchInfo info)
	{
		var action = ToCommandLineAction(info);
		bool startupError;
		var tool = new AsyncTool(action, Method?.Method?.UserFriendlyName ?? info.Command, null, false, out startupError, true, true, _StubLogFile);
		lock (_Tools)
			_Tools.Add(tool);
		if (startupError)
			throw new Exception("Failed to start " + action.CommandLine + ": " + tool.AllText);
		return tool;
	}

	/// <summary>
	/// Starts the tool on the given machine over SSH, its output shown in a console; a tool that
	/// cannot start throws.
	/// </summary>
	public IExternalToolInstance LaunchCommandLineToolWithConsoleOutput(CommandLineToolLaunchInfo info, RemoteHostSettings host)
	{
		var action = ToCommandLineAction(info);
		action.RemoteHost = host;
		var runner = AppHost.ActionRunner.Connections.Connect(host, ConnectionMode.Command, null);
		lock (_Tools)
			_Runners.Add(runner);
		return runner.StartConsoleProcess(action, VisualGDBExtensibility.CommandFlags.None) as IExternalToolInstance ?? throw new Exception("Failed to start " + action.CommandLine + " on " + host.HostName);
	}

	/// <summary>
	/// The launch information of a command line, its environment written as NAME=value lines.
	/// </summary>
	public static CommandLineToolLaunchInfo ToCommandLineToolInfo(CommandLineAction action)
	{
		return new CommandLineToolLaunchInfo
		{
			Command = action.Command,
			Arguments = action.Arguments,
			WorkingDirectory = action.WorkingDirectory,
			Environment = action.Environment == null ? null : string.Join("\n", action.Environment.Records.Select(r => r.VariableName + "=" + r.Value)),
		};
	}

	static CommandLineAction ToCommandLineAction(CommandLineToolLaunchInfo info)
	{
		var action = new CommandLineAction { Command = info.Command, Arguments = info.Arguments, WorkingDirectory = info.WorkingDirectory };
		foreach (var line in (info.Environment ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
			(action.Environment ?? (action.Environment = new ModifiedEnvirionment())).Records.Add(ModifiedEnvirionment.Record.FromString(line));
		return action;
	}

	/// <summary>
	/// The program file (path, size and time) that each debug method last programmed, by method.
	/// </summary>
	static readonly Dictionary<string, string> _ProgrammedFirmware = new Dictionary<string, string>();

	string FirmwareKey => (Method?.Method?.ID ?? "") + "|" + string.Join(",", Method?.Parameters?.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value) ?? new string[0]);

	string CurrentFirmwareState
	{
		get
		{
			if (string.IsNullOrEmpty(_TargetPath) || !File.Exists(_TargetPath))
				return null;
			var info = new FileInfo(_TargetPath);
			return info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks;
		}
	}

	public bool IsCurrentFirmwareAlreadyProgrammed()
	{
		string state = CurrentFirmwareState;
		lock (_ProgrammedFirmware)
			return state != null && _ProgrammedFirmware.TryGetValue(FirmwareKey, out var programmed) && programmed == state;
	}

	public void OnFirmwareProgrammedSuccessfully()
	{
		string state = CurrentFirmwareState;
		lock (_ProgrammedFirmware)
		{
			if (state == null)
				_ProgrammedFirmware.Remove(FirmwareKey);
			else
				_ProgrammedFirmware[FirmwareKey] = state;
		}
	}

	public void Dispose()
	{
		lock (_Tools)
		{
			foreach (var tool in _Tools)
			{
				tool.TerminateProgram();
				tool.Dispose();
			}
			_Tools.Clear();
			foreach (var runner in _Runners)
				runner.Dispose();
			_Runners.Clear();
		}
	}
}
