using System;
using System.Collections.Generic;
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
		var action = new CommandLineAction { Command = info.Command, Arguments = info.Arguments, WorkingDirectory = info.WorkingDirectory };
		bool startupError;
		var tool = new AsyncTool(action, Method?.Method?.UserFriendlyName ?? info.Command, null, false, out startupError, true, true, _StubLogFile);
		lock (_Tools)
			_Tools.Add(tool);
		if (startupError)
			throw new Exception("Failed to start " + action.CommandLine + ": " + tool.AllText);
		return tool;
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
		}
	}
}
