/*
 * Sets up kernel-extension debugging. The settings type selects the factory, the factory builds a
 * subsystem, and the subsystem creates a new session for each launch. ApplySettings must run first
 * on that session. It resolves the debugged host's IP address, downloads the built bundle through
 * the build connection, and uploads and unpacks it on the debugged host. It then creates the GDB
 * engine and starts gdb through the build connection. Only after that can SetLogging open the
 * engine and LoadProfile run kextutil on the path ApplySettings stored.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

namespace VisualGDB.Backend.Subsystems.Debugging
{
	/// <summary>
	/// The XML type name is the same string as KextDebugSubsystemFactory.XmlTypeName.
	/// </summary>
	[XmlType("com.visualgdb.debug.kext")]
	public class KEXTDebugSubsystemSettings : DebugSubsystemSettingsBase
	{
		/// <summary>
		/// Remote parent directory for the unpacked bundle; build variables in it are expanded in
		/// ApplySettings.
		/// </summary>
		public string TargetKEXTLocation = "/tmp";
		public KDPSettings KDPSettings = new KDPSettings();
	}
}

class KextDebugSubsystemFactory : DebugSettings, IConverterInfo
{
	public const string XmlTypeName = "com.visualgdb.debug.kext";

	public DebugSubsystemBase CreateSubsystem(ProjectContext4 vcConfig, ISubsystem subsystem, BuildSubsystemBase buildSubsystem)
	{
		// Any other settings type in the configuration is rejected here rather than failing later
		// in the session.
		if (!(vcConfig.Configuration.Debug is KEXTDebugSubsystemSettings ps))
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(KEXTDebugSubsystemSettings).Name);

		return new KextDebugSubsystem(vcConfig, ps, subsystem, buildSubsystem);
	}

	public string Name { get { return XmlTypeName; } }
	public Type[] SupportedTypes { get { return new[] { typeof(KEXTDebugSubsystemSettings) }; } }
	public System.Type ResultType { get { return null; } }

	/// <summary>
	/// The argument is ignored, so any partial settings passed in are replaced by defaults.
	/// </summary>
	public object Convert(object possiblyPartialSettings) { return new KEXTDebugSubsystemSettings(); }
}

class KextDebugSubsystem : DebugSubsystemBase, INodeProcessor, IDisposable
{
	private KEXTDebugSubsystemSettings S;
	private ISubsystem subsystem;

	public void ApplySourceMapping(SourceDirMapping mapping) { }

	public KextDebugSubsystem(ProjectContext4 vcConfig, KEXTDebugSubsystemSettings filteredSettings, ISubsystem subsystem, BuildSubsystemBase buildSubsystem)
	{
		S = filteredSettings;
		this.subsystem = subsystem;
	}

	public DebugSession3 CreateEngineTarget(BuildEnvironment environment)
	{
		return null;
	}

	public IDebugCustomizationService CreateSession(DebugLaunchContext context, GDBSessionLaunchOptions options)
	{
		// The edition check runs before a session exists; the error is shown first, and then the
		// launch is cancelled.
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Linux, false))
		{
			Dialogs2.ShowError("Your edition of VisualGDB does not support Linux projects.");
			throw new OperationCanceledException();
		}
		Telemetry.LogSuccess("dbgRemote");
		// Every session shares the same settings object S.
		return new KextDebugSession(context, S, options, subsystem);
	}

	public void Dispose() { }

	public void Process(PropertyPageList pages)
	{
		PropertyPageGuard.AddDebugPages(pages);
	}

	public TemplateOptions CreateDebugInfoProvider(ProjectConfiguration configuration, ITemplateProvider templateProvider, BuildSettingsProvider buildSettings, object context)
	{
		return null;
	}

	public string TargetKextLocation { get { return S.TargetKEXTLocation; } }
	public string LaunchCommand { get { return null; } }
}

class KextDebugSession : IDebugCustomizationService, IDisposable
{
	readonly KEXTDebugSubsystemSettings S;
	private DebugLaunchContext vcConfig;
	private CommandRunner2 debugConnection, pipeConnection;
	private ISubsystem subsystem;
	private GDBEngine gsb;
	private string remoteTargetKEXT;

	public KextDebugSession(DebugLaunchContext vcConfig, KEXTDebugSubsystemSettings filteredSettings, GDBSessionLaunchOptions options, ISubsystem subsystem)
	{
		S = filteredSettings;
		this.vcConfig = vcConfig;
		this.subsystem = subsystem;
	}

	public StepOverInterruptsContext StepContext { get { return null; } }

	public bool IsEnabled { get { return false; } }

	public event StateChangedHandler StateChanged;

	public void ApplySettings(VisualGDB.Backend.Subsystems.Settings.DebugCustomizationSettings debugCustomization, bool shouldProgramFlash)
	{
		// debugConnection reaches the secondary host, which receives and loads the bundle.
		// pipeConnection reaches the primary host, which holds the build output and runs gdb.
		debugConnection = vcConfig.GetCommandRunner(subsystem.SecondaryRemoteHostSettings, false);
		pipeConnection = vcConfig.GetCommandRunner(subsystem.RemoteHostSettings, false);

		string target;
		IPAddress ip;
		// An IP literal is used as written; any other name goes through DNS, and the first
		// returned address is taken.
		if (IPAddress.TryParse(debugConnection.HostSettings.HostName, out ip))
			target = ip.ToString();
		else
		{
			try
			{
				target = Dns.GetHostEntry(debugConnection.HostSettings.HostName).AddressList[0].ToString();
			}
			catch (SocketException)
			{
				// Only DNS socket failures are reworded with the host name; every other exception
				// propagates unchanged.
				throw new Exception("Cannot resolve IP for " + subsystem.SecondaryRemoteHostSettings.HostName);
			}
			catch
			{
				throw;
			}
		}

		var expressionResolver = vcConfig.BuildEnv;
		var targetFile = expressionResolver.ExpandVariables("$(TargetPath).kext");
		// The remote bundle directory is the expanded location, a slash, then the full path of the
		// built bundle. It is kept in remoteTargetKEXT for LoadKext and UnloadKext.
		var targetKEXT = expressionResolver.ExpandVariables(S.TargetKEXTLocation) + "/" + PathUtil2.ToFullPath(targetFile);
		remoteTargetKEXT = targetKEXT;

		string localTempOutput = AppHost.GetTempFileName();
		// A fresh GUID name keeps concurrent sessions from overwriting each other's archive on the
		// debugged host.
		string remoteTempArchive = "/tmp/" + Guid.NewGuid() + ".tgz";
		string errors;

		// A download failure throws before the try block, so no remote archive exists yet to clean
		// up.
		if (!pipeConnection.TryRunScript(targetFile, localTempOutput, "cjhf", out errors, vcConfig.ReportLine))
			throw new Exception("Cannot download built KEXT: " + errors);

		try
		{
			if (!debugConnection.UploadFiles(null, new[] { new FileMapping(remoteTempArchive, localTempOutput) }, null, null, null, null))
				throw new Exception("Cannot upload KEXT archive");
			// mkdir -p also creates parents and succeeds if the directory exists; the commands
			// that follow are given this directory.
			var rs = debugConnection.RunCommand("mkdir", "-p " + QuoteShellArgument(targetKEXT), null, null, -1, CommandFlags.None, null);
			if (!rs.Success)
				throw new Exception("Cannot mkdir " + targetKEXT);
			rs = debugConnection.RunCommand("tar", "xf " + remoteTempArchive, targetKEXT, null, -1, CommandFlags.IgnoreStdErr, null);
			if (!rs.Success)
				throw new Exception("Cannot unpack " + targetKEXT);
			// Ownership and mode are applied recursively, so every file in the unpacked bundle
			// ends up as root:wheel with mode 755.
			rs = debugConnection.RunCommand("chown", "-R root:wheel " + QuoteShellArgument(targetKEXT), targetKEXT, null, -1, CommandFlags.IgnoreStdErr, null);
			if (!rs.Success)
				throw new Exception("Cannot unpack " + targetKEXT);
			rs = debugConnection.RunCommand("chmod", "-R 755 " + QuoteShellArgument(targetKEXT), targetKEXT, null, -1, CommandFlags.IgnoreStdErr, null);
			if (!rs.Success)
				throw new Exception("Cannot unpack " + targetKEXT);
		}
		finally
		{
			// Both temporary archives are removed whether or not unpacking succeeded; the result
			// of the remote rm is not checked.
			System.IO.File.Delete(localTempOutput);
			debugConnection.RunCommand("rm", '"' + remoteTempArchive + '"', null, null, -1, CommandFlags.None, null);
		}

		GDBEngine gdb = new GDBEngine(S.KDPSettings, target, this, S.AdditionalGDBSettings, vcConfig.ProjectSourceDirectory, targetFile);
		gdb.WriteToDebugLog += GdbDebugSession_WriteToDebugLog;
		// Listeners get the engine before gdb is started, so they can attach handlers first.
		StateChanged?.Invoke(gdb);

		// With a GDB server target configured, interrupts go through the transport; otherwise a
		// UDP keep-alive client targets the resolved IP.
		if (S.KDPSettings.GDBServerTarget != null)
			gdb.AddInbandSession(new TransportInterruptHandler());
		else
			gdb.AddInbandSession(new UdpKeepAliveClient(target));

		// gdb runs on the build host in MI mode for the configured architecture, with stdin
		// provided and started through the shell.
		var gdbClient = pipeConnection.StartSessionProcess(gdb, S.KDPSettings.GDBPath, $"-interpreter mi -arch {S.KDPSettings.Architecture}", null, null, 
			CommandFlags.ProvideStdIn | CommandFlags.Shell);
		gdb.HookStandardHandlers(gdbClient, false);
		// gsb is set only after every earlier step has succeeded. Until then Profile returns null
		// and SetLogging cannot open anything.
		gsb = gdb;
	}

	/// <summary>
	/// Wraps the value in double quotes and escapes backslash, quote, dollar and backtick, so a"b$c
	/// becomes "a\"b\$c". Backslashes are doubled first so that the backslashes added later are not
	/// doubled again. Null becomes "".
	/// </summary>
	static string QuoteShellArgument(string value)
	{
		return "\"" + (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`") + "\"";
	}

	public void SetLogging(bool createNoWindow)
	{
		// The engine's error text becomes the exception message.
		if (!gsb.Open(out string errors))
			throw new Exception(errors);
	}

	public GdbSession2 Profile { get { return gsb; } }
	public CommandArgs2 ProcessInfo { get { return null; } }
	public CommandRunner2 Transport { get { return pipeConnection; } }
	public string ProfileName { get { return null; } }

	/// <summary>
	/// Starts the kernel extension without the debugger: kextutil loads it on the debugged Mac,
	/// where ApplySettings has put it.
	/// </summary>
	public void LoadProfile(DebugSessionBase.LaunchRequest profile) => LoadKext(line => vcConfig.ReportLine(line, ZalmeZa.Building.OutputLineType.Info));

	public void Disconnect() { }
	public void Dispose() { }

	internal void LoadKext(Action<string> output)
	{
		// The command is echoed before it runs, and its output lines are forwarded; its result is
		// not checked.
		output("kextutil " + remoteTargetKEXT);
		debugConnection.RunCommand("kextutil", QuoteShellArgument(remoteTargetKEXT), null, null, -1, CommandFlags.IgnoreStdErr, (line, type) => output(line));
	}

	internal void UnloadKext(Action<string> output)
	{
		// Mirrors LoadKext with kextunload on the same remote path.
		output("kextunload " + remoteTargetKEXT);
		debugConnection.RunCommand("kextunload", QuoteShellArgument(remoteTargetKEXT), null, null, -1, CommandFlags.IgnoreStdErr, (line, type) => output(line));
	}

	public IEnumerable<IHighLevelLanguageEngine> GetEngines()
	{
		return null;
	}

	private void GdbDebugSession_WriteToDebugLog(CommandArgs2 e)
	{
		// Debugger traffic is logged at verbose level.
		vcConfig.LogSink.AddSource(GdbLogSink.LogSource.Debugger, GdbLogSink.LogLevel.Verbose, e, null);
	}
}
