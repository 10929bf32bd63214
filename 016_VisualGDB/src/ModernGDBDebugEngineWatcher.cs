using System;
using Microsoft.VisualStudio.Shell.Interop;

/// <summary>
/// The launch patcher (AddIn.RegisterVisualGDBDebugEngine, when the debug settings enable it):
/// watches the IDE's own debugger so that a launch of a plain .exe or of a .vgdbsettings file can
/// be handed to the GDB engine, asking the add-in whether to redirect it (SettingsStore) and for
/// a project's launch information (SessionState). Plain stand-in of the host side: hooking the
/// IDE's debugger belongs to the host program, so it keeps what it was given and redirects nothing.
/// </summary>
internal class ModernGDBDebugEngineWatcher
{
	/// <summary>
	/// Whether a launch of exe (in dir) goes to the GDB engine; extraParams are then its options.
	/// </summary>
	public delegate bool SettingsStore(string exe, string dir, out string extraParams);

	/// <summary>
	/// Writes the launch information of the project with this file to a file (generatedPath).
	/// </summary>
	public delegate bool SessionState(string projectFile, string resultPath, out string generatedPath);

	static readonly ModernGDBDebugEngineWatcher s_Instance = new ModernGDBDebugEngineWatcher();

	public static ModernGDBDebugEngineWatcher GetInstance() => s_Instance;

	IVsDebugger _Debugger;
	SettingsStore _ShouldRedirect;
	SessionState _QueryProject;
	string _LauncherExecutable;
	Guid _EngineId, _PortSupplierId;

	public void Initialize(IVsDebugger debugger, SettingsStore shouldRedirect, SessionState queryProject, string launcherExecutable, Guid engineId, Guid portSupplierId)
	{
		_Debugger = debugger;
		_ShouldRedirect = shouldRedirect;
		_QueryProject = queryProject;
		_LauncherExecutable = launcherExecutable;
		_EngineId = engineId;
		_PortSupplierId = portSupplierId;
	}
}
