using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The GDB session of a kernel-extension debug session (KEXTDebugSubsystem's KextDebugSession):
/// the gdb on the build Mac loads the kernel's symbols from the Kernel Debug Kit, connects to the
/// debugged Mac over KDP (or to the gdbserver of KDPSettings.GDBServerTarget), loads the kernel
/// debugging macros and reattaches to the target. The driver is the kernel extension, loaded and
/// unloaded on the debugged Mac through the session's kextutil and kextunload.
/// </summary>
internal class GDBEngine : DriverSession
{
	/// <summary>
	/// A line of the kgmacros' showallkexts: kmod_info address, load address, size, id, reference
	/// count, version and bundle identifier.
	/// </summary>
	static readonly Regex LoadedKextLine = new Regex("^(0x[0-9a-f]+)[ \t]+(0x[0-9a-f]+)[ \t]+(0x[0-9a-f]+)[ \t]+([0-9]+)[ \t]+([0-9]+)[ \t]+([^ \t]+)[ \t]+([^ \t]+)$");

	readonly KDPSettings _KDP;
	readonly string _Target;
	readonly KextDebugSession _Owner;
	readonly string _SourceDirectory;
	readonly string _KextPath;

	/// <summary>
	/// target is the debugged Mac's IP address, sourceDirectory the project's sources as the gdb
	/// sees them, kextPath the built kernel extension.
	/// </summary>
	public GDBEngine(KDPSettings kdp, string target, KextDebugSession owner, GDBController.GDBSettings settings, string sourceDirectory, string kextPath)
		: base(settings ?? new GDBController.GDBSettings(), RegularExpressionCollection.BuildGDBSessionProfile())
	{
		_KDP = kdp;
		_Target = target;
		_Owner = owner;
		_SourceDirectory = sourceDirectory;
		_KextPath = kextPath;
	}

	/// <summary>
	/// Raised with the console of the gdb, whose lines go into the session's debugger log.
	/// </summary>
	public event Action<CommandArgs2> WriteToDebugLog;

	/// <summary>
	/// How a running target is stopped: the KDP keep-alive client, or the transport for a
	/// gdbserver target.
	/// </summary>
	public void AddInbandSession(IInterruptHandler handler) => SwapInterruptHandler(handler);

	public bool HookStandardHandlers(CommandChannel channel, bool waitForOutput)
	{
		if (channel is CommandArgs2 console)
			WriteToDebugLog?.Invoke(console);
		return AttachTransport(channel, waitForOutput);
	}

	/// <summary>
	/// Loads the kernel, connects to the target and prepares it for debugging; false with the
	/// reason in errors when a step fails.
	/// </summary>
	public bool Open(out string errors)
	{
		errors = null;
		if (!ExecuteMi("-file-exec-and-symbols \"" + _KDP.KernelPath + "\"").Succeeded)
			errors = "Cannot load MacOS kernel symbols";
		else if (_SourceDirectory != null && !ExecuteMi("-environment-directory \"" + _SourceDirectory + "\"").Succeeded)
			errors = "Cannot add " + _SourceDirectory + " to the source search path";
		else if (ExecuteMi(_KDP.GDBServerTarget != null ? "-target-select remote " + _KDP.GDBServerTarget : "-target-select remote-kdp")?.ResultClass != "^connected")
			errors = "Cannot connect to remote target";
		else if (!ExecuteConsole("source " + _KDP.KernelDebugVolumeLocation + "/kgmacros").Succeeded)
			errors = "Cannot load kernel debugging macros";
		else if (_KDP.GDBServerTarget == null && !ExecuteConsole("kdp-reattach " + _Target).Succeeded)
			errors = "Cannot reattach to " + _Target;
		else if (_KDP.StopOnKernelPanic && !ExecuteMi("-break-insert panic").Succeeded)
			errors = "Cannot set a breakpoint on the kernel panic";
		if (errors != null)
			return false;
		UpdateDriverState();
		return true;
	}

	CommandResult ExecuteConsole(string command) => ExecuteMi("-interpreter-exec console \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");

	/// <summary>
	/// The name of the kernel extension's bundle, without .kext.
	/// </summary>
	public override string DriverName => string.IsNullOrEmpty(_KextPath) ? null : Path.GetFileNameWithoutExtension(_KextPath);

	public override void LoadDriver()
	{
		_Owner.LoadKext(WriteDriverLog);
		UpdateDriverState();
	}

	public override void UnloadDriver()
	{
		_Owner.UnloadKext(WriteDriverLog);
		UpdateDriverState();
	}

	void WriteDriverLog(string line) => WriteLog(line, true, GdbStreamKind.Log, null, DateTime.Now);

	/// <summary>
	/// Loaded when the kernel's list of loaded extensions (showallkexts) has one whose bundle
	/// identifier is the driver's name or ends with it (com.example.MyDriver for MyDriver);
	/// Error when the list cannot be read.
	/// </summary>
	public override void UpdateDriverState()
	{
		var result = ExecuteConsole("showallkexts");
		if (result?.Succeeded != true)
		{
			SetDriverState(DriverState.Error);
			return;
		}

		string name = DriverName;
		bool loaded = name != null && result.ConsoleOutput
			.Select(l => LoadedKextLine.Match(l.TrimEnd('\n')))
			.Where(m => m.Success)
			.Select(m => m.Groups[7].Value)
			.Any(id => string.Equals(id, name, StringComparison.OrdinalIgnoreCase) || id.EndsWith("." + name, StringComparison.OrdinalIgnoreCase));
		SetDriverState(loaded ? DriverState.Loaded : DriverState.Unloaded);
	}
}
