using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Debugging;
using static MiOutput;

/// <summary>
/// The GDB session of an Android program: GDB talks to the gdbserver on the device x through a
/// port that adb forwards; further ports to the device (a test program's report socket) are
/// forwarded the same way. Once connected (CompleteStartup), it sets the linker workaround's
/// breakpoint and, with the thread-name watcher on, names the threads after the device's
/// /proc/PID/task/TID/comm at each stop.
/// </summary>
internal class AndroidTarget : GdbSession2
{
	/// <summary>
	/// The device that runs the program.
	/// </summary>
	public readonly AdbClient.Device x;

	/// <summary>
	/// The process on the device that GDB debugs; 0 when the session was not made by a launch.
	/// </summary>
	public int ProcessId => _LaunchResult?.ProcessId ?? 0;

	readonly AndroidLauncher.LaunchResult _LaunchResult;
	readonly bool _WatchThreadNames;
	readonly AndroidDebugSubsystemSettings.LinkerWorkaroundMode _LinkerMode;
	readonly EventWaitHandle _CancelEvent;
	readonly Dictionary<int, string> _NamedThreads = new Dictionary<int, string>();
	bool _StartupComplete;

	public AndroidTarget(GDBController.GDBSettings settings, AdbClient.Device device)
		: base(settings, RegularExpressionCollection.BuildGDBSessionProfile())
	{
		x = device;
	}

	public AndroidTarget(GDBController.GDBSettings settings, AndroidLauncher.LaunchResult launchResult, bool watchThreadNames, bool isStandaloneExecutable, AndroidDebugSubsystemSettings.LinkerWorkaroundMode linkerMode, EventWaitHandle cancelEvent)
		: this(settings ?? new GDBController.GDBSettings(), launchResult.Device)
	{
		_LaunchResult = launchResult;
		_WatchThreadNames = watchThreadNames;
		_LinkerMode = linkerMode;
		_CancelEvent = cancelEvent;
	}

	/// <summary>
	/// Connects GDB to the gdbserver through the local end of the port that adb forwards; false
	/// when GDB does not report the connection.
	/// </summary>
	public bool ConnectToPort(int localPort) => ExecuteMi(string.Format("-target-select remote :{0}", localPort), default(CommandOptions2))?.ResultClass == "^connected";

	/// <summary>
	/// The directory (the project's state directory) where GDB keeps the history of the commands
	/// typed into the session between sessions of the project; null keeps none.
	/// </summary>
	public void SetCacheDirectory(string directory)
	{
		if (string.IsNullOrEmpty(directory))
			return;
		Directory.CreateDirectory(directory);
		ExecuteMi("-gdb-set history filename " + Path.Combine(directory, "gdb_history").Replace('\\', '/'), default(CommandOptions2));
		ExecuteMi("-gdb-set history save on", default(CommandOptions2));
	}

	/// <summary>
	/// Called once GDB has connected to the gdbserver (or failed to): with a linker workaround mode
	/// set, GDB breaks at the linker's library-notification function (at its even or odd address,
	/// as the mode says), reloads the library list there and continues; the thread names are read
	/// from the device from now on.
	/// </summary>
	public void CompleteStartup()
	{
		_StartupComplete = true;
		if (GdbExited || _LaunchResult == null)
			return;

		var linker = _LaunchResult.LinkerLibrary;
		if (linker != null && (_LinkerMode == AndroidDebugSubsystemSettings.LinkerWorkaroundMode.EnabledWithEvenAddress || _LinkerMode == AndroidDebugSubsystemSettings.LinkerWorkaroundMode.EnabledWithOddAddress))
		{
			ulong address = _LinkerMode == AndroidDebugSubsystemSettings.LinkerWorkaroundMode.EnabledWithOddAddress ? linker.Address | 1UL : linker.Address & ~1UL;
			LogNotice(string.Format("Setting the linker breakpoint workaround at 0x{0:x} ({1})", address, linker.SymbolName));
			var response = ExecuteDoneCommand(string.Format("-break-insert *0x{0:x}", address));
			string number = response?.Results?.GetString("bkpt.number");
			if (number == null)
				LogNotice("Failed to set the linker breakpoint workaround");
			else
				ExecuteMi("-break-commands " + number + " \"silent\" \"sharedlibrary\" \"continue\"", default(CommandOptions2));
		}

		if (_WatchThreadNames)
			UpdateThreadNames();
	}

	/// <summary>
	/// The stop is recorded on the thread that reads GDB's output, which cannot wait for GDB's
	/// answers: the names are read on a pool thread.
	/// </summary>
	protected override void OnTargetStopped(ItemEventArgs args, StopContext context)
	{
		if (_StartupComplete && _WatchThreadNames && !GdbExited)
		{
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					lock (_NamedThreads)
						UpdateThreadNames();
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "Failed to read the thread names from the device");
				}
			});
		}
		base.OnTargetStopped(args, context);
	}

	/// <summary>
	/// gdbserver reports the threads of an Android process by their LWP numbers only; each thread
	/// not named yet gets the name the device keeps in /proc/PID/task/TID/comm.
	/// </summary>
	void UpdateThreadNames()
	{
		if (x == null || _LaunchResult.ProcessId == 0)
			return;
		var response = ExecuteDoneCommand("-thread-info");
		var threads = response?.Results?.GetList("threads");
		if (threads == null)
			return;

		AdbClient adb = null;
		foreach (MiTuple thread in threads.OfType<MiTuple>())
		{
			int id = thread.GetInt("id", -1);
			int lwp;
			if (id == -1 || !string.IsNullOrEmpty(thread.GetString("name")) || !TryParseLwp(thread.GetString("target-id"), out lwp) || _NamedThreads.ContainsKey(lwp))
				continue;

			if (adb == null)
				adb = new AdbClient(SdkTools.AdbPath, null) { SelectedDevice = x };
			string name = adb.ReadProcFile(_LaunchResult.RunAsUser, _LaunchResult.ProcessId, "task/" + lwp + "/comm")?.FirstOrDefault()?.Trim();
			_NamedThreads[lwp] = name;
			if (!string.IsNullOrEmpty(name) && !name.Contains("No such file"))
				ExecuteMi(string.Format("-interpreter-exec console \"thread apply {0} thread name {1}\"", id, name.Replace("\"", "")), default(CommandOptions2));
		}
	}

	/// <summary>
	/// "Thread 1234", "LWP 1234" or "Thread 1234.1234": the number after the last space or dot.
	/// </summary>
	static bool TryParseLwp(string targetId, out int lwp)
	{
		lwp = 0;
		if (targetId == null)
			return false;
		int start = Math.Max(targetId.LastIndexOf(' '), targetId.LastIndexOf('.')) + 1;
		return int.TryParse(targetId.Substring(start).TrimEnd(')'), out lwp);
	}

	/// <summary>
	/// A wait for GDB ends when the launch was cancelled (the cancel event given at creation).
	/// </summary>
	protected override bool WaitWithTimeout(string command, bool isCritical, EventWaitHandle waitHandle, TimeSpan elapsed)
	{
		if (_CancelEvent != null && _CancelEvent.WaitOne(0))
			return false;
		return base.WaitWithTimeout(command, isCritical, waitHandle, elapsed);
	}
}
