/*
 * Wraps the adb command-line tool. Most queries and actions build an adb argument string, prefix
 * "-s <serial>" when a device is given, run it to completion through ExecuteCommand and parse the
 * captured output lines, with null output meaning failure. Device listing parses "adb devices" and
 * then, on worker threads, fills in each device's Android version and, for emulators, its AVD name
 * from the emulator's TCP console. It waits on a counter-driven idle event, the cancellation event
 * or a timeout. Logcat, gdbserver and the lldb platform server are started as background processes
 * rather than awaited, and Cancel makes every later ExecuteCommand return exit code -1 while
 * aborting the process currently running.
 */
using System;
using System.Runtime.CompilerServices;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using ZalmeZa.Building;
using System.Collections.Generic;
using ZalmeZa.Commands;
using System.Linq;
using System.Drawing;

internal class AdbClient
{
	/// <summary>
	/// Full path to the adb executable; its directory also serves as the working directory of every
	/// captured command.
	/// </summary>
	string AdbPath; 
	/// <summary>
	/// Process currently run by ExecuteCommand, read by Cancel so it can be aborted; cleared once
	/// the command completes.
	/// </summary>
	CapturedProcess CurrentProcess;
	/// <summary>
	/// Set by Cancel and never reset, so after cancellation every command returns exit code -1 with
	/// no output.
	/// </summary>
	bool m_Cancelled;

	/// <summary>
	/// Combined output handler given to every captured process; only changed through the lock-free
	/// event accessors below.
	/// </summary>
	CapturedProcess.LineHandler _outHandler;
	Device m_Device;
	/// <summary>
	/// Signalled by Cancel; GetDevices waits on it together with the idle event. A caller may pass
	/// a shared event in the constructor instead.
	/// </summary>
	ManualResetEvent m_CancellationEvent = new ManualResetEvent(false);
	/// <summary>
	/// Matches an install output line of the form "Failure [reason]"; group 1 captures the reason,
	/// which may not itself contain square brackets.
	/// </summary>
	Regex FailedToInstallRegex = new Regex("^Failure[ \\t]+\\[([^\\[\\]]+)\\]$");

	public AdbClient(string adbPath, ManualResetEvent _cancellationEvent = null)
	{
		AdbPath = adbPath;
		if (_cancellationEvent != null)
			m_CancellationEvent = _cancellationEvent;
	}

	public event CapturedProcess.LineHandler OutputReceived
	{
		add
		{
			// Retry loop: if another thread replaced the handler between the read and the swap,
			// CompareExchange fails and the combine is redone, so concurrent subscriptions are not
			// lost.
			for ( ; ; )
			{
				var old = _outHandler;
				var upd = (CapturedProcess.LineHandler) Delegate.Combine(old, value);
				if (Interlocked.CompareExchange<CapturedProcess.LineHandler>(ref _outHandler, upd, old) == old)
					break;
			}
		}
		remove
		{
			for (; ; )
			{
				var old = _outHandler;
				var upd = (CapturedProcess.LineHandler)Delegate.Remove(old, value);
				if (Interlocked.CompareExchange<CapturedProcess.LineHandler>(ref _outHandler, upd, old) == old)
					break;
			}
		}
	}

	/// <summary>
	/// Returns the standard output lines, or null when there is none (for example after
	/// cancellation); callers treat null as failure.
	/// </summary>
	string[] Execute(string args, Device device = null)
	{
		return ExecuteCommand(args, device, null).OutputLines;
	}

	string[] ExecuteShell(string command, Device device = null)
	{
		return Execute("shell " + command, device);
	}

	/// <summary>
	/// Runs adb synchronously and returns exit code, stdout and stderr; this is the single path
	/// used by all run-to-completion commands.
	/// </summary>
	CommandResult ExecuteCommand(string args, Device device, OutputLineHandler progressPresenter = null)
	{
		if (m_Cancelled)
			return new CommandResult { ExitCode = -1 };

		// The "-s serial" option must precede the subcommand for adb to target one device.
		if (device != null)
			args = string.Format("-s {0} {1}", device.Serial, args);

		// Copies the shared handler first; += then builds a new delegate, so the per-call progress
		// presenter is never added to the shared field.
		CapturedProcess.LineHandler handler = _outHandler;
		if (progressPresenter != null)
			handler += (sender, line) => progressPresenter(line, OutputLineType.Raw);

		CurrentProcess = new CapturedProcess(AdbPath, args, Path.GetDirectoryName(AdbPath), null, handler, false);
		Diagnostics2.Log.Info("VisualGDB: " + AdbPath + " " + args);

		var result = new CommandResult();
		result.StandardOutput = CurrentProcess.RunToCompletion(true, false);
		result.ExitCode = CurrentProcess.ExitCode;
		result.ErrorOutput = CurrentProcess.ErrorLines;
		// Cleared so a later Cancel does not try to abort a process that has already finished.
		CurrentProcess = null;
		return result;
	}

	/// <summary>
	/// Success means exit code 0; output text is not inspected.
	/// </summary>
	bool ExecuteAndCheck(string args, Device device, OutputLineHandler progressPresenter)
	{
		return ExecuteCommand(args, device, progressPresenter).ExitCode == 0;
	}

	public void Cancel()
	{
		m_Cancelled = true;
		m_CancellationEvent.Set();
		// Reads the field once so a concurrent ExecuteCommand clearing it cannot cause a null
		// dereference between the check and the Abort.
		var process = CurrentProcess;
		if (process != null)
			process.Abort(true);
	}

	/// <summary>
	/// Returns the parsed devices, an empty list if none are listed, or null on missing output,
	/// cancellation or a 10-second timeout while querying device details.
	/// </summary>
	public List<Device> GetDevices()
	{
		var lines = Execute("devices", null);
		if (lines == null)
			return null;

		var list = new List<Device>();
		if (lines.Length < 1)
			return list;

		// Serial, whitespace, then the state; only "device" and "offline" match, so lines with any
		// other state are skipped. Example: "emulator-5554\tdevice" gives Serial "emulator-5554",
		// IsEmulator true, IsOnline true.
		var firstLine = new Regex("^(.*[^ \t])[ \t]+(device|offline)$");
		var pending = new PendingOperations();

		// Starts at 1 to skip the header line printed before the device list.
		for (int i = 1; i < lines.Length; i++)
		{
			Match match = firstLine.Match(lines[i]);
			if (!match.Success)
				continue;

			var newd = new Device() { Serial = match.Groups[1].ToString() };
			newd.IsEmulator = newd.Serial.StartsWith("emulator-");
			newd.IsOnline = match.Groups[2].ToString() == "device";

			// Each Begin is paired with an End in the worker thread; Begin also resets the idle
			// event, so a Set from a worker that already finished does not end the wait early.
			pending.Begin();
			// newd is declared inside the loop, so each thread captures its own device object.
			new Thread(() => QueryProductVersion(newd, pending)).Start();

			if (newd.IsEmulator)
			{
				pending.Begin();
				new Thread(() => QueryAvdName(newd, pending)).Start();
			}

			list.Add(newd);
		}

		// No workers were started, so the idle event would never be set; returning here avoids
		// waiting for the timeout.
		if (list.Count == 0)
			return list;

		WaitHandle[] toWait = new WaitHandle[] { pending.idleEvent, m_CancellationEvent };

		// WaitAny returns 0 when all queries finished, 1 when cancelled, and WaitTimeout after 10
		// seconds.
		switch (WaitHandle.WaitAny(toWait, 10000, false))
		{
			case 0:
				return list;
			case 1:
				return null;
			default:
				Dialogs2.ShowWarning("Warning: VisualGDB cannot connect to Android emulator and query the names of running virtual devices. Please restart all virtual devices and try again.");
				return null;
		}
	}

	/// <summary>
	/// Uses a separate AdbClient so this query runs its own process without touching this client's
	/// CurrentProcess or SelectedDevice.
	/// </summary>
	void QueryProductVersion(Device device, PendingOperations pending)
	{
		device.Product = new AdbClient(AdbPath, null) { SelectedDevice = device }.GetProp("ro.build.version.release");
		pending.End();
	}

	/// <summary>
	/// Takes the console port from the serial, e.g. "emulator-5554" gives 5554, and asks the
	/// emulator console on localhost for the AVD name. Errors are stored on the device instead of
	/// thrown, and End runs in finally so the waiting GetDevices is always released.
	/// </summary>
	void QueryAvdName(Device device, PendingOperations pending)
	{
		try
		{
			if (!device.Serial.StartsWith("emulator-"))
				return;
			int port;
			if (!Int32.TryParse(device.Serial.Substring("emulator-".Length), out port))
				return;
			using (var console = new EmulatorConsole(port))
				device.AvdName = console.SendCommandSingleLine("avd name");
		}
		catch (Exception exc)
		{
			device.Exception = exc;
		}
		finally
		{
			pending.End();
		}
	}

	public Device SelectedDevice { get { return m_Device; } set { m_Device = value; } }

    /// <summary>
    /// Launches adb as a separate process that is not tracked in CurrentProcess, so Cancel does not
    /// affect it.
    /// </summary>
    public void OpenShell(Device ad)
    {
        Process.Start(this.AdbPath, string.Format("-s {0} shell", ad.Serial));
    }

    public void RunShellCommand(Device ad, string p)
    {
        Process.Start(this.AdbPath, string.Format("-s {0} shell {1}", ad.Serial, p));
    }

    /// <summary>
    /// Parses output such as "uid=2000(shell) ..." into 2000; returns -1 when there is no output or
    /// no line matches.
    /// </summary>
    public int GetShellUid()
    {
        string[] res = this.Execute("shell id", SelectedDevice);
        if (res == null)
            return -1;
        var regex = new Regex("^uid=([0-9]+)[\\( ]");
        foreach (var v in res)
        {
            var v1 = regex.Match(v);
            if (v1.Success)
                return int.Parse(v1.Groups[1].ToString());
        }
        return -1;
    }

    /// <summary>
    /// Returns true on the first "Success" line. Otherwise errorMessage holds the reason from the
    /// last "Failure [...]" line seen, or stays null if there was none.
    /// </summary>
    public bool Install(string localPath, string flags, out string errorMessage)
    {
        errorMessage = null;

        string[] res = this.Execute("install " + flags + " -r \"" + localPath + "\"", SelectedDevice);
        if (res == null)
            return false;

        foreach (string v in res)
        {
            if (v == "Success")
                return true;
            var v1 = FailedToInstallRegex.Match(v);
            if (v1.Success)
                errorMessage = v1.Groups[1].ToString();
        }

        return false;
    }

    public bool Uninstall(string uninstallReference)
    {
        string[] res = this.Execute("uninstall " + uninstallReference, SelectedDevice);
        if (res == null)
            return false;
        foreach (string v in res)
            if (v == "Success")
                return true;

        return false;
    }

	/// <summary>
	/// Runs pwd as the package via run-as and takes the last non-empty line; only an absolute path
	/// is accepted, so any other text yields null.
	/// </summary>
	internal string GetWorkingDirectory(string packageName)
	{
		var res = Execute(string.Format("shell run-as {0} /system/bin/sh -c pwd", packageName), SelectedDevice);

		if (res == null || res.Length == 0)
			return null;

		string result = null;
		foreach (var str in res)
			if (!string.IsNullOrEmpty(str))
				result = str;

		if (result == null || !result.StartsWith("/"))
			return null;

		return result;
	}

	/// <summary>
	/// Succeeds only when the output has a "Starting: " line and no "Error:" line; an "Error:" line
	/// returns false at once, even after a "Starting: " line.
	/// </summary>
	public bool StartActivity(string prefix, string activity, bool enableDebug = false, string additionalArgs = null)
	{
		if (activity == null)
			return false;

		// A name containing no dot is made relative to the package, e.g. prefix "com.example" and
		// "MainActivity" give "-n com.example/.MainActivity".
		if (!activity.StartsWith(".") && !activity.Contains("."))
			activity = "." + activity;

		string extraFlags = "";
		if (enableDebug)
			extraFlags = " -D";
		var res = Execute(string.Format("shell am start{2} -n {0}/{1}{3}", prefix, activity, extraFlags, additionalArgs != null ? " " + additionalArgs : ""), SelectedDevice);

		if (res == null)
			return false;
		
		bool hasSucceeded = false;
		foreach (string line in res)
		{
			if (line.StartsWith("Starting: "))
				hasSucceeded = true;
			else if (line.StartsWith("Error:"))
				return false;
		}
		
		return hasSucceeded;
	}

    /// <summary>
    /// Maps logcat's one-letter priority; both "A" and "F" give Fatal and any unknown letter gives
    /// Verbose.
    /// </summary>
    public static LogLevel ParseLogLevel(string sLevel)
	{
		switch(sLevel)
		{
		case "I": return LogLevel.Info;
		case "D": return LogLevel.Debug;
		case "W": return LogLevel.Warning;
		case "E": return LogLevel.Error;
		case "V": return LogLevel.Verbose;
		case "A": return LogLevel.Fatal;
		case "F": return LogLevel.Fatal;
		default: return LogLevel.Verbose;
		}
	}

    /// <summary>
    /// Inverse of ParseLogLevel, except that Fatal always becomes "F"; values outside the enum give
    /// null.
    /// </summary>
    public static string LogLevelToString(LogLevel sLevel)
    {
        switch (sLevel)
        {
            case LogLevel.Info: return "I";
            case LogLevel.Debug: return "D";
            case LogLevel.Warning: return "W";
            case LogLevel.Error: return "E";
            case LogLevel.Verbose: return "V";
            case LogLevel.Fatal: return "F";
            default: return null;
        }
    }

    public static Color LogLevelColor(LogLevel lev)
    {
        switch (lev)
        {
            case LogLevel.Info: return Color.Green;
            case LogLevel.Debug: return Color.Blue;
            case LogLevel.Warning: return Color.Orange;
            case LogLevel.Error: return Color.Red;
            case LogLevel.Verbose: return Color.Black;
            case LogLevel.Fatal: return Color.Red;
            default: return Color.Black;
        }
    }

	/// <summary>
	/// For a LogcatControl it returns null without starting anything when the control already shows
	/// a device with the same display name; otherwise it starts a threadtime LogcatProcess bound to
	/// the control. Other listeners get plain "shell logcat" output. Any path that starts a process
	/// reads device.Serial, so device must be non-null there.
	/// </summary>
	public RunOptions StartLogcat(ILineListener listener, Device device)
	{
		var window = listener as LogcatControl;
		if (window != null)
		{
			if (window.CurrentDevice != null && device != null && window.CurrentDevice.DisplayName == device.DisplayName)
				return null;

			RunOptions process = new LogcatProcess(AdbPath, device.Serial, listener);
			window.Session = process;
			window.CurrentDevice = device;
			process.Start();
			return process;
		}

		RunOptions plainProcess = new RunOptions(AdbPath, string.Format("-s {0} shell logcat", device.Serial), "", null, listener, null, RunOptions.OutputFraming.Lines, null, null);
		plainProcess.Start();
		return plainProcess;
	}

	public void ClearLogcat(Device dev)
	{
		if (dev == null)
			return;
		Execute("shell logcat -c", dev);
	}

	/// <summary>
	/// Parses "ps" output into process records, returning null when no usable header is found. A
	/// header "USER PID PPID ... NAME" selects fixed positions: user 0, PID 1, PPID 2, name last.
	/// Any other header is searched by column title, with COMMAND accepted as the name column.
	/// </summary>
	public List<ProcessInfo> GetProcesses()
	{
		var res = Execute("shell ps", SelectedDevice);
		if (res == null)
			return null;

		bool necessaryColumnsLocated = false;

		bool hasNameColumnAndIsLast = false;
		bool pkgFromTitles = false;
		int userindex = -1;
		int pkgindex = -1;
		int pidindex = -1;
		int ppidindex = -1;

		List<ProcessInfo> list = new List<ProcessInfo>();

		foreach (var v in res)
		{
			var strs = v.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (strs == null || strs.Length == 0)
				continue;

			if (strs[0] == "USER" && strs[strs.Length - 1] == "NAME"
				&& strs[1] == "PID" && strs[2] == "PPID")
			{
				necessaryColumnsLocated = true;
				pkgFromTitles = false;
				hasNameColumnAndIsLast = true;
				continue;
			}
			// Until a header is recognized, each line is tried as a header and is never parsed as
			// a process row.
			if (!necessaryColumnsLocated)
			{
				for (int i = 0; i < strs.Length; i++)
				{
					if (strs[i] == "USER")
						userindex = i;
					else if (strs[i] == "NAME" || strs[i] == "COMMAND")
					{
						pkgindex = i;
						if (i == strs.Length - 1)
							hasNameColumnAndIsLast = true;
					}
					else if (strs[i] == "PID")
						pidindex = i;
					else if (strs[i] == "PPID")
						ppidindex = i;
				}
				if (userindex != -1 && pkgindex != -1 && pidindex != -1)
					necessaryColumnsLocated = pkgFromTitles = true;
				else
				{
					// A candidate line lacking a required column clears the indices so partial
					// matches do not carry over to the next line.
					userindex = pkgindex = pidindex = -1;
				}

				continue;
			}

			ProcessInfo ti = new ProcessInfo();
			// Defaults for the fixed layout, used unless the header was located by column titles.
			int pkgInd = strs.Length - 1;
			int userInd = 0;
			int pidInd = 1;
			int ppidInd = 2;
			if (pkgFromTitles)
			{
				pkgInd = pkgindex;
				userInd = userindex;
				pidInd = pidindex;
				ppidInd = ppidindex;
			}
			if (pkgInd < strs.Length && userInd < strs.Length && pidInd < strs.Length)
			{
				ti.Name = strs[pkgInd];
				// Names containing spaces were split into several tokens; when the name column is
				// last, the trailing tokens are joined back, e.g. header "USER PID COMMAND" and
				// row "u0 12 my app" give Name "my app".
				if (hasNameColumnAndIsLast && pkgInd < strs.Length - 1)
					for (int i = pkgInd + 1; i < strs.Length; i++)
						ti.Name += " " + strs[i];
				ti.User = strs[userInd];
				// Rows whose PID is not a number are skipped; an unparsable or absent PPID leaves
				// ParentProcessId at 0.
				if (!Int32.TryParse(strs[pidInd], out ti.ProcessId))
					continue;

                if (ppidInd >= 0 && ppidInd < strs.Length)
                    Int32.TryParse(strs[ppidInd], out ti.ParentProcessId);

                list.Add(ti);
			}

		}

		if (!necessaryColumnsLocated)
			return null;

		return list;

	}

    public void KillProcess(int procID, string runAs)
    {
        ExecuteShell(MaybeRunAsPrefix(string.Format("kill -9 {0}", procID), runAs), SelectedDevice);
    }

    /// <summary>
    /// Example: ("kill -9 42", "com.example") gives "run-as com.example kill -9 42"; a null or
    /// empty runAs leaves the command unchanged.
    /// </summary>
    static string MaybeRunAsPrefix(string command, string runAs)
    {
        if (string.IsNullOrEmpty(runAs))
            return command;
        return "run-as " + runAs + " " + command;
    }

    /// <summary>
    /// ls prints the path back when it exists, so the result is true only when a line equals
    /// targetName exactly or after removing a trailing carriage return.
    /// </summary>
    public bool FileExists(string targetName, string runAs = null)
    {
        string[] res = this.ExecuteShell(MaybeRunAsPrefix("ls " + targetName, runAs), SelectedDevice);
        if (res == null)
            return false;
        foreach (string v in res)
        {
            if (v == targetName || v.TrimEnd('\r') == targetName)
                return true;
        }

        return false;
    }

	public string[] ListFiles(string path)
	{
		var output = Execute("shell ls " + path, SelectedDevice);
		if (output == null)
			return null;

		return Array.ConvertAll<string, string>(output, v => v.TrimEnd('\r'));
	}

    public bool ChangeMode(string remoteFile, string permissions)
    {
        if (this.Execute(string.Format("shell chmod {0} {1}", permissions, remoteFile), SelectedDevice) == null)
            return false;
        return true;
    }

    /// <summary>
    /// "root" goes through su -c, a null or empty user reads directly, and any other value is
    /// passed to run-as.
    /// </summary>
    public string[] ReadProcFile(string user, int pid, string filename)
	{
		string cmd;
		if (user == "root")
			cmd = string.Format("shell su -c cat /proc/{1}/{2}", user, pid, filename);
		else if (string.IsNullOrEmpty(user))
			cmd = string.Format("shell cat /proc/{1}/{2}", user, pid, filename);
		else
			cmd = string.Format("shell run-as {0} cat /proc/{1}/{2}", user, pid, filename);

		return Execute(cmd, SelectedDevice);
	}

	/// <summary>
	/// Picks command templates: plain, su -c, or run-as; the second template of each pair wraps the
	/// command in sh -c for compound commands. For lldb, "--attach X" becomes "--attach=X", the
	/// server runs in gdbserver mode on "*:port", and a platform server listening on port+10 is
	/// returned through platformProcess, e.g. port 5039 gives 5049.
	/// </summary>
	public AsyncTool StartGdbServer(string gdbServerPath, int port, string gdbServerParameters, string runAs, out AsyncTool platformProcess, bool forceRootAccess = false, bool isLldb = false)
	{
		string suffix = "{0}";
		string suffix2 = "{0}";
		if (forceRootAccess)
		{
			suffix = "su -c {0}";
			suffix2 = "su -c sh -c \"{0}\"";
		}
		else if (runAs != null)
		{
			suffix = string.Format("run-as {0} {1}", runAs, "{0}");
			suffix2 = string.Format("run-as {0} sh -c \"{1}\"", runAs, "{0}");
		}

		if (isLldb)
			gdbServerParameters = gdbServerParameters?.Replace("--attach ", "--attach=");

		var prog = string.Format(isLldb ? "{0}{1} gdbserver \"*:{2}\" {3}" : "{0}{1} localhost:{2} {3}", "", gdbServerPath, port, gdbServerParameters);

        if (isLldb)
            platformProcess = MakeAdbCommand(suffix, suffix2, string.Format("{0} platform --server --listen \"*:{1}\"", gdbServerPath, port + 10));
        else
            platformProcess = null;

		return MakeAdbCommand(suffix, suffix2, prog);
	}

    /// <summary>
    /// Uses the sh -c template when the command contains &amp;&amp;, || or ; so the whole chain
    /// runs under su or run-as rather than only its first part. Double quotes become single quotes
    /// so they cannot close the sh -c "..." wrapper. Example: run-as pkg with "a &amp;&amp; b"
    /// gives shell run-as pkg sh -c "a &amp;&amp; b".
    /// </summary>
    AsyncTool MakeAdbCommand(string suffix, string suffix2, string prog)
    {
        string className;
        if (prog.Contains("&&") || prog.Contains("||") || prog.Contains(";"))
            className = suffix2;
        else
            className = suffix;

        prog = "shell " + string.Format(className, prog.Replace("\"", "'"));

        if (SelectedDevice != null)
            prog = "-s " + SelectedDevice.Serial + " " + prog;

        Diagnostics2.Log.Info("VisualGDB: " + this.AdbPath + " " + prog);

        bool startupError;
        return new AsyncTool(new CommandLineAction { Command = this.AdbPath, Arguments = prog }, "Android gdbserver", null, false, out startupError, true, true, null);
    }

	/// <summary>
	/// Builds one shell line and succeeds on exit code 0. Each export is prepended, so later
	/// records come first: records A=1 and B=2 with workingDir /d give export B="2" &amp;&amp;
	/// export A="1" &amp;&amp; cd "/d" &amp;&amp; command args. Double quotes in values are escaped
	/// for the outer quoting.
	/// </summary>
	public bool RunInEnvironment(string command, string args, string workingDir, ModifiedEnvirionment environment, string deviceSerial, OutputLineHandler progressPresenter = null)
	{
		var device = AndroidLauncher.FindDeviceBySerial(deviceSerial);

		string cmdExec = string.Format("{0} {1}", command, args);
		if (!string.IsNullOrEmpty(workingDir))
			cmdExec = string.Format("cd \"{0}\" && {1}", workingDir, cmdExec);

		if (environment != null)
			foreach (var record in environment.Records)
				cmdExec = string.Format("export {0}=\"{1}\" && {2}", record.VariableName, record.Value.Replace("\"", "\\\""), cmdExec);

		return ExecuteAndCheck(string.Format("shell \"{0}\"", cmdExec), device, progressPresenter);
	}

	/// <summary>
	/// If the pull fails, ls -l is used to check whether the remote path is a symbolic link ("path
	/// -&gt; target"). If so, the target is pulled instead, a relative target being resolved
	/// against the parent directory, e.g. "/a/b -&gt; c" gives "/a/c". Otherwise the original
	/// exception is rethrown.
	/// </summary>
	public void PullFile(string remoteFileName, string localFileName, Device device = null, OutputLineHandler progressPresenter = null)
	{
		if (device == null)
			device = SelectedDevice;

		try
		{
			ExecuteCommand(string.Format("pull \"{0}\" \"{1}\"", remoteFileName, localFileName), device, progressPresenter).ThrowIfFailed("download " + remoteFileName, "failed to copy");
		}
		catch
		{
			var lsRes = ExecuteCommand(string.Format("shell ls -l \"{0}\"", remoteFileName), device, progressPresenter);
			// A bare throw rethrows the exception from the first pull attempt, not one from the ls
			// command.
			if (lsRes.ExitCode != 0 || lsRes.StandardOutput == null)
				throw;

			string marker = PathUtil2.ToFullPath(remoteFileName) + " -> ";
			foreach (var line in lsRes.StandardOutput)
			{
				var txt = line.TrimEnd('\r');
				var pos = txt.IndexOf(marker);
				if (pos != -1)
				{
					string target = txt.Substring(pos + marker.Length).Trim();
					string realName;
					if (target != null && target.StartsWith("/"))
						realName = target;
					else
						realName = PathUtil2.ParentDirectory(remoteFileName) + "/" + target;
					ExecuteCommand(string.Format("pull \"{0}\" \"{1}\"", realName, localFileName), device, progressPresenter).ThrowIfFailed("download " + remoteFileName, "failed to copy");
					return;
				}
			}

			throw;
		}
	}

	/// <summary>
	/// Any exception from PushFile, including a nonzero adb exit code, becomes false.
	/// </summary>
	public bool TryPushFile(string localFilename, string remote)
	{
		try
		{
			PushFile(localFilename, remote, null, null);
			return true;
		}
		catch
		{
			return false;
		}
	}

	public void PushFile(string localFilename, string remote, Device device = null, OutputLineHandler progressPresenter = null)
	{
		if (device == null)
			device = SelectedDevice;

		ExecuteCommand(string.Format("push \"{0}\" \"{1}\"", localFilename, remote), device, progressPresenter).ThrowIfFailed("upload " + localFilename, null);
	}

	/// <summary>
	/// Pushes every file even after a failure; the result is true only if all pushes succeeded.
	/// Each remote path is remoteBase, a slash, and the path relative to localBase with backslashes
	/// turned into forward slashes.
	/// </summary>
	public bool PushFiles(List<FileMapping> files, string localBase, string remoteBase, string deviceSerial, OutputLineHandler progressPresenter = null)
	{
		var device = AndroidLauncher.FindDeviceBySerial(deviceSerial);
		bool ok = true;
		foreach (var file in files)
		{
			var name = NativePath.GetRelativePath2(localBase, file.LocalPath, false);
			string remoteName = remoteBase + "/" + name.Replace('\\', '/');
			ok &= ExecuteAndCheck(string.Format("push \"{0}\" \"{1}\"", file.LocalPath, remoteName), device, progressPresenter);
		}
		return ok;
	}

	public bool ForwardTcpPort(int localPort, int remotePort)
	{
		return Execute(string.Format("forward tcp:{0} tcp:{1}", localPort, remotePort), SelectedDevice) != null;
	}

	public bool ForwardAbstractSocket(int localPort, string remoteName)
	{
		return Execute(string.Format("forward tcp:{0} localabstract:{1}", localPort, remoteName), SelectedDevice) != null;
	}

	/// <summary>
	/// Returns the last non-empty output line, or null when there is none.
	/// </summary>
	public string GetProp(string name)
	{
		var res = Execute("shell getprop " + name, SelectedDevice);
		if (res == null || res.Length == 0)
			return null;

		for (int i = res.Length - 1; i >= 0; i--)
			if (!string.IsNullOrEmpty(res[i]))
				return res[i];

		return null;
	}

	/// <summary>
	/// Lines have the form "package:&lt;apk path&gt;=&lt;package name&gt;"; splitting at the last
	/// '=' keeps paths containing '=' intact, and the apk path is returned for an exact
	/// package-name match.
	/// </summary>
	internal string GetPackagePath(string p)
	{
		var res = Execute("shell pm list packages -f", SelectedDevice);
		if (res == null)
			return null;

		var prefix = "package:";
		foreach (var line in res)
		{
			var trimmed = line.TrimEnd('\r').Trim();
			if (line.StartsWith(prefix))
			{
				int pos = trimmed.LastIndexOf('=');
				if (pos != -1 && trimmed.Substring(pos + 1) == p)
					return trimmed.Substring(prefix.Length, pos - prefix.Length).Trim();
			}
		}

		return null;
	}

	/// <summary>
	/// Binds one Device to its own AdbClient built from SdkTools.AdbPath; Open returns null when no
	/// device matches the serial.
	/// </summary>
	public class DeviceSession
	{
        protected Device device;
        protected AdbClient client;
        public string Serial
        {
            get
            {
                if (device == null)
                    return null;
                return device.DisplayName;
            }
        }
		/// <summary>
		/// Throws when the adb executable is not found at the configured path.
		/// </summary>
		private DeviceSession(Device ad)
		{
			device = ad;
			string AdbPath = SdkTools.AdbPath;
			if (!File.Exists(AdbPath))
				throw new Exception(AdbPath + " does not exist!");
			client = new AdbClient(AdbPath, null);
		}

		public static DeviceSession Open(string id = null)
		{
			var dev = AndroidLauncher.FindDeviceBySerial(id);
			if (dev != null)
				return new DeviceSession(dev);
			return null;
		}

		/// <summary>
		/// Output receives stderr joined by spaces, while Lines receives the standard output lines.
		/// </summary>
		public IRemoteFileSource ExecuteShell(string command, string args)
		{
			var result = new ShellResult();
			var res = client.ExecuteCommand(string.Format("shell {0} {1}", command, args), device, null);
			result.ExitCode = res.ExitCode;
			result.Output = res.OutputText;
			result.Lines = res.StandardOutput;
			return result;
		}

		public void PushFile(string localFile, string remoteFile)
		{
			client.PushFile(localFile, remoteFile, device, null);
		}

		public void PullFile(string remoteFile, string localFile)
		{
			client.PullFile(remoteFile, localFile, device, null);
		}

        /// <summary>
        /// Result holder for DeviceSession.ExecuteShell: Accept accepts every return code, Append
        /// always throws, and Dispose does nothing.
        /// </summary>
        private class ShellResult : IRemoteFileSource, IDisposable
        {
            protected List<string> lines;
            protected string output;
            protected int exitCode = -1;
            public int ExitCode
            {
                get
                {
                    return exitCode;
                }
                set
                {
                    exitCode = value;
                }
            }
            public bool Accept(int iRetVal)
            {
                return true;
            }

            public List<string> Lines
            {
                get
                {
                    return lines;
                }
                set
                {
                    lines = value;
                }
            }
            public string Output
            {
                get
                {
                    return output;
                }
                set
                {
                    output = value;
                }
            }

            public void Append(string message)
            {
                throw new NotSupportedException();
            }

            public void Dispose()
            {
            }
        }
	}

	/// <summary>
	/// Outcome of one adb run: captured stdout and stderr lines plus the exit code, which stays -1
	/// when the run was skipped by cancellation.
	/// </summary>
	struct CommandResult
	{
		public List<string> StandardOutput;
		public List<string> ErrorOutput;
		public int ExitCode;
		public string[] OutputLines { get { if (StandardOutput == null) return null; return StandardOutput.ToArray(); } }
		/// <summary>
		/// Joins the stderr lines with spaces, or returns null when stderr was not captured.
		/// </summary>
		public string OutputText { get { if (ErrorOutput == null) return null; return String.Join(" ", ErrorOutput.ToArray()); } }
		/// <summary>
		/// A nonzero exit always throws, with the stderr text when present. On exit code 0 it
		/// throws only when a pattern is given and matches stderr, and an invalid pattern is
		/// ignored.
		/// </summary>
		public void ThrowIfFailed(string operation, string failureRegEx = null)
		{
			string Err = OutputText;
			if (ExitCode != 0)
			{
				if (!string.IsNullOrEmpty(Err))
					throw new Exception(string.Format("ADB exited with code {0} while trying to {1}: {2}", ExitCode, operation, OutputText));
				else
					throw new Exception(string.Format("ADB exited with code {0} while trying to {1}", ExitCode, operation));
			}
			else if (!string.IsNullOrEmpty(Err) && !string.IsNullOrEmpty(failureRegEx))
			{
				bool hasFailure = false;
				try
				{
					var regex = new Regex(failureRegEx);
					hasFailure = regex.IsMatch(Err);
				}
				catch {}
				if (hasFailure)
					throw new Exception("ADB reported an error while trying to " + operation + ": " + Err);
			}
		}
	}

	public class Device
	{
		public string Serial;
		public bool IsEmulator;
		public bool IsOnline;
		public string Product;
		public string AvdName;
		public System.Exception Exception;

		/// <summary>
		/// An emulator with a known AVD name shows as "emulator-" plus that name, e.g.
		/// "emulator-Pixel"; any other device shows its serial.
		/// </summary>
		public string DisplayName
		{
			get
			{
				if (IsEmulator && !string.IsNullOrEmpty(AvdName))
					return "emulator-" + AvdName;
				return Serial;
			}
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}

	/// <summary>
	/// Counts outstanding background queries; idleEvent is set when the count drops back to zero.
	/// </summary>
	class PendingOperations
	{
		int m_remaining;
		public void Begin()
		{
			Interlocked.Increment(ref m_remaining);
			idleEvent.Reset();
		}
		public void End()
		{
			if (Interlocked.Decrement(ref m_remaining) == 0)
				idleEvent.Set();
		}
		public ManualResetEvent idleEvent = new ManualResetEvent(false);
	}

	/// <summary>
	/// Line-based client for the emulator console; the constructor consumes the greeting up to the
	/// first "OK" line.
	/// </summary>
	class EmulatorConsole : IDisposable
	{
		TcpClient m_Client;
		StreamReader m_Reader;
		StreamWriter m_Writer;

		public EmulatorConsole(int port)
		{
			m_Client = new TcpClient("localhost", port);
			m_Client.NoDelay = true;
			m_Reader = new StreamReader(m_Client.GetStream());
			m_Writer = new StreamWriter(m_Client.GetStream());
			// AutoFlush sends each command as soon as WriteLine returns, and NoDelay stops small
			// writes from being held back by Nagle's algorithm.
			m_Writer.AutoFlush = true;
			ReadResponse();
		}

		/// <summary>
		/// Collects lines until "OK"; returns null if the connection closes first.
		/// </summary>
		List<string> ReadResponse()
		{
			var lines = new List<string>();
			for (; ; )
			{
				string line = m_Reader.ReadLine();
				if (line == null)
					return null;
				if (line == "OK")
					break;
				lines.Add(line);
			}
			return lines;
		}

		public List<string> SendCommand(string command)
		{
			m_Writer.WriteLine(command);
			return ReadResponse();
		}

		/// <summary>
		/// If the connection closes before "OK", SendCommand returns null and the Count access
		/// throws; QueryAvdName records that exception on the device.
		/// </summary>
		public string SendCommandSingleLine(string command)
		{
			var lines = SendCommand(command);
			if (lines.Count < 1)
				return null;
			return lines[0];
		}

		public void Dispose()
		{
			m_Client.Close();
		}
	}

    public class LogcatLine
	{
		public LogLevel Level;
		public string Tag = "", Message = "", Time = "", Process = "", Thread = "";
	};

    /// <summary>
    /// Runs logcat in threadtime format; WithListener builds a new instance with the same adb path
    /// and device but a different listener.
    /// </summary>
    public class LogcatProcess : RunOptions
    {
        private readonly string DeviceNameOrSerial;

        public LogcatProcess(string adbExe, string device, ILineListener outputPresenter)
            : base(adbExe, "-s " + device + " shell logcat -v threadtime", "", null, outputPresenter, null, RunOptions.OutputFraming.Lines, null, null)
        {
            DeviceNameOrSerial = device;
        }

        public LogcatProcess WithListener(ILineListener presenter)
        {
            return new LogcatProcess(this.Process.StartInfo.FileName, DeviceNameOrSerial, presenter);
        }
    }

	public class ProcessInfo
	{
		public string Name;
		public string User;
		public int ProcessId;
		public int ParentProcessId;
		public override string ToString()
		{
			return Name + " - " + ProcessId.ToString();
		}
	};

	public struct ProcessRecord
	{
		public string Raw;
		public ProcessInfo Process;
	}

	/// <summary>
	/// Ordered from least to most severe, so levels can be compared numerically.
	/// </summary>
	public enum LogLevel
	{
		Verbose = 0,
		Debug = 1,
		Info = 2,
		Warning = 3,
		Error = 4,
		Fatal = 5,
	}
}
