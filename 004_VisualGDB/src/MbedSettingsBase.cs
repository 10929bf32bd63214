using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using ZalmeZa.Building;

/// <summary>
/// The debug session of an embedded project (EmbeddedDebugSubsystem.StartDebugSession): GDB of the
/// project's toolchain loads the program's symbols, the GDB stub of the project's debug method
/// (OpenOCD, a J-Link or ST-Link server, gdbserver) is started with the session's system
/// variables, and the method's startup commands connect GDB to it (target remote) and program the
/// device. The stub's GDB commands are run through this session (ISimpleGDBSession).
/// </summary>
internal class MbedSettingsBase : DebugSessionBase, ISimpleGDBSession, IGdbLaunchSupport, IDebugController
{
	public readonly EmbeddedDebugSubsystemSettings Settings;
	public readonly EmbeddedProject Project;
	protected readonly EmbeddedDebugSubsystem Subsystem;

	/// <summary>
	/// The machine that the stub runs on; null for this computer.
	/// </summary>
	public readonly IRemoteHostingContext StubHost;

	RemoteDebugStartService _StartService;
	IGDBStubInstance _Stub;
	ConfiguredDebugMethod _DebugMethod;

	public MbedSettingsBase(DebugLaunchContext context, EmbeddedDebugSubsystemSettings settings, EmbeddedProject project, EmbeddedDebugSubsystem subsystem, GDBSessionLaunchOptions launchOptions, IRemoteHostingContext stubHost)
		: base(context, settings, launchOptions)
	{
		Settings = settings;
		Project = project;
		Subsystem = subsystem;
		StubHost = stubHost;
	}

	/// <summary>
	/// The command that resets the device through its stub (the test runner resets the board with
	/// it before reading a test's output).
	/// </summary>
	public string ResetCommand => "monitor reset";

	/// <summary>
	/// The device of the project, with its BSP and the BSP's system variables; null when the
	/// project names none.
	/// </summary>
	public LoadedBSP.ConfiguredMCU MCU => Project?.LoadConfiguredMcu(Context, null);

	/// <summary>
	/// The linker symbols that the startup code of the devices' SDKs put at the end of the stack
	/// (the top of RAM): STM32 and SAM (_estack), CMSIS-based SDKs (__StackTop), newlib's default
	/// (__stack), NXP LPC (_vStackTop).
	/// </summary>
	static readonly string[] KnownEndOfStackSymbols = { "_estack", "__StackTop", "__stack", "_vStackTop" };

	/// <summary>
	/// The names of the symbols that can mark the end of the stack in the program of the project,
	/// below which the tracing work area is placed "at end of RAM": the one the settings already
	/// name first, then the known ones of the SDKs.
	/// </summary>
	public static string[] GetEndOfStackSymbols(EmbeddedDebugSubsystemSettings settings, MCU mcu)
	{
		var result = new List<string>();
		string chosen = (settings?.SoftwareTracingSettings?.WorkArea as EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AtEndOfRAM)?.EndOfStackSymbol;
		if (chosen != null)
			result.Add(chosen);
		result.AddRange(KnownEndOfStackSymbols.Where(s => s != chosen));
		return result.ToArray();
	}

	/// <summary>
	/// Places the tracing work area and the static trace programs in the debugged program as the
	/// settings say and reports the addresses to the session's output; throws when a symbol or
	/// section that the settings name is not in the program or the dynamic program area does not
	/// fit into the work area.
	/// </summary>
	public void ComputeTracingLayout(EmbeddedSoftwareTracingSettings settings)
	{
		if (settings?.WorkArea == null)
			throw new Exception("The tracing work area is not configured");

		using (ElfBase image = new ElfBase(Context.ElfFilePath ?? DebuggedProgram))
		{
			ElfSymbol[] symbols = image.LoadSymbols(ResolverOptions.Default, false) ?? new ElfSymbol[0];
			ulong start, size;
			if (settings.WorkArea is EmbeddedSoftwareTracingSettings.WorkAreaPlacement.WithinSpecificSymbol within)
			{
				ElfSymbol symbol = FindTracingSymbol(symbols, within.SymbolName);
				start = symbol.Address;
				size = symbol.Size;
			}
			else if (settings.WorkArea is EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AtEndOfRAM atEnd)
			{
				// The work area takes the top of RAM and the stack is moved down below it.
				size = (ulong)atEnd.WorkAreaSize;
				start = FindTracingSymbol(symbols, atEnd.EndOfStackSymbol).Address - size;
			}
			else if (settings.WorkArea is EmbeddedSoftwareTracingSettings.WorkAreaPlacement.AfterData afterData)
			{
				ElfBase.SectionInfo section = FindTracingSection(image, afterData.LastSectionName);
				start = section.Address + section.Size;
				size = (ulong)afterData.WorkAreaSize;
			}
			else
				throw new Exception("Unsupported tracing work area placement: " + settings.WorkArea);

			if (settings.DynamicProgramAreaSize > 0 && (ulong)settings.DynamicProgramAreaSize > size)
				throw new Exception(string.Format("The dynamic trace program area ({0} bytes) does not fit into the tracing work area ({1} bytes)", settings.DynamicProgramAreaSize, size));

			Context.ReportLine(string.Format("Tracing work area: 0x{0:x8} - 0x{1:x8} ({2} bytes, {3} of them for dynamic trace programs)", start, start + size, size, Math.Max(settings.DynamicProgramAreaSize, 0)), OutputLineType.Info);
			if (settings.StaticTracePrograms is AdditionalAreaPlacement.AfterSection afterSection)
			{
				ElfBase.SectionInfo section = FindTracingSection(image, afterSection.SectionName);
				Context.ReportLine(string.Format("Static trace programs: after {0} at 0x{1:x8}", section.Name, section.Address + section.Size), OutputLineType.Info);
			}
			else
				Context.ReportLine("Static trace programs: inside the tracing work area", OutputLineType.Info);
		}
	}

	static ElfSymbol FindTracingSymbol(ElfSymbol[] symbols, string name)
	{
		ElfSymbol symbol = symbols.FirstOrDefault(s => s.Name == name);
		if (symbol.Name == null)
			throw new Exception("The program has no symbol called " + name);
		return symbol;
	}

	static ElfBase.SectionInfo FindTracingSection(ElfBase image, string name)
	{
		return image.Sections.FirstOrDefault(s => s.Name == name) ?? throw new Exception("The program has no section called " + name);
	}

	/// <summary>
	/// The debug method that the settings name (DebugMethodReference.ID), with the project's
	/// settings of it, as the subsystem finds it (EmbeddedDebugSubsystem.FindConfiguredDebugMethod:
	/// the device's BSP, the system BSP, the project subsystem, the debug packages, the host).
	/// </summary>
	protected virtual ConfiguredDebugMethod FindDebugMethod(LoadedBSP.ConfiguredMCU mcu)
	{
		if (Settings.DebugMethod.ID == null || mcu?.BSP == null)
			return null;
		return Subsystem.FindConfiguredDebugMethod(Context, mcu);
	}

	/// <summary>
	/// The toolchain's GDB (gdb-multiarch where the toolchain's own GDB is missing).
	/// </summary>
	protected override string GDBExecutable => Context.Toolchain?.GetGdbPath() ?? base.GDBExecutable;

	/// <summary>
	/// Starts GDB with the program's symbols, then the debug method's stub, and connects GDB to it
	/// with the method's startup commands.
	/// </summary>
	public override void ApplySettings(VisualGDB.Backend.Subsystems.Settings.DebugCustomizationSettings customization, bool restart)
	{
		StopStub();
		base.ApplySettings(customization, restart);

		var mcu = MCU;
		var method = FindDebugMethod(mcu) ?? throw new Exception("Cannot find the debug method " + (Settings.DebugMethod.ID ?? "(none)") + " of the project");
		_DebugMethod = method;
		Session.LogWritten -= OnGdbOutput;
		Session.LogWritten += OnGdbOutput;
		int port = FindFreePort();
		var variables = new Dictionary<string, string>(mcu?.BSP?.SystemVariables ?? new Dictionary<string, string>());
		variables["SYS:GDB_PORT"] = port.ToString();
		if (mcu?.ExpandedMCU?.ID != null)
			variables["SYS:MCU_ID"] = mcu.ExpandedMCU.ID;

		_StartService = new RemoteDebugStartService(variables, mcu, method, Context.ElfFilePath ?? DebuggedProgram, StubHost, null);
		var startContext = new DebugStartContext
		{
			ResolvedDevices = DebugSessionLookup.ResolveDevices(method, mcu, true),
			Method = method,
			Configuration = method.Context.Configuration == null ? null : method.LoadConfigurationObject(method.Context.Configuration),
			RemoteContext = StubHost,
		};
		_Stub = method.Controller.StartGDBStub(_StartService, startContext);
		if (_Stub != null)
		{
			Context.ReportLine("Started " + method.Method.UserFriendlyName, OutputLineType.Info);
			if (!_Stub.WaitForToolToStart(new ManualResetEvent(false)) && StubHost == null)
				WaitForPort(port);
			_Stub.ConnectGDBToStub(_StartService, this);
		}
		else
			RunGDBCommand("target remote :" + port, false);
	}

	/// <summary>
	/// Waits until the stub on this computer takes connections on the port (or has ended).
	/// </summary>
	void WaitForPort(int port)
	{
		for (int i = 0; i < 100; i++)
		{
			if (_Stub.Tool != null && !_Stub.Tool.IsRunning)
				throw new Exception("The GDB stub has ended: " + (_Stub.TryGetMeaningfulErrorMessageFromStubOutput() ?? _Stub.Tool.AllText));
			try
			{
				using (var client = new TcpClient())
				{
					client.Connect(IPAddress.Loopback, port);
					return;
				}
			}
			catch (SocketException)
			{
				Thread.Sleep(100);
			}
		}
	}

	static int FindFreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// The program is already loaded and stopped on the device: it goes on from where it is.
	/// </summary>
	protected override bool StartProgram(out string error) => Session.TryContinue(out error);

	void StopStub()
	{
		_LiveMemoryEvaluator?.Dispose();
		_LiveMemoryEvaluator = null;
		_LiveMemory = null;
		_Stub?.Dispose();
		_Stub = null;
		_StartService?.Dispose();
		_StartService = null;
	}

	public override void Dispose()
	{
		base.Dispose();
		StopStub();
	}

	public void ConnectToExtendedRemote(string host, int port, bool expectTargetToRun)
	{
		var result = Session.ExecuteMi(string.Format("-target-select extended-remote {0}:{1}", host, port));
		if (result?.ResultClass != "^connected" && !(expectTargetToRun && result?.ResultClass == "^running"))
			throw new Exception("Failed to connect to " + host + ":" + port + ": " + result?.ErrorMessage);
	}

	public void EnableAsyncMode(GDBAsyncMode async, bool nonstop, bool useInterruptToBreak)
	{
		Session.SetAsyncMode(async == GDBAsyncMode.Enabled, nonstop, false);
		if (useInterruptToBreak)
			Session.SwapInterruptHandler(new GdbInterruptHandler(Session));
	}

	public string EvaluateExpression(string expression) => Session.EvaluateExpression(expression);

	public ILoadProgressReporter CreateScopedProgressReporter(string caption, string[] stages) => new LoadProgress(Context, caption, stages);

	public IHiddenStopAwaiter InterceptFirstStoppedEvent() => Session.BeginWaitingForBreak();

	public void RequestInitialBreakpoint(string initialHardBreakpointExpression)
	{
		var result = Session.ExecuteMi("-break-insert -t -h " + initialHardBreakpointExpression);
		if (result == null || !result.Succeeded)
			Context.ReportLine("Cannot set the initial breakpoint at " + initialHardBreakpointExpression + ": " + result?.ErrorMessage, OutputLineType.Warning);
	}

	/// <summary>
	/// Runs a command as typed in GDB's console; the result holds its result class (^done, ^error)
	/// and the lines that the stub printed meanwhile.
	/// </summary>
	public SimpleGDBCommandResult RunGDBCommand(string command, bool expandSystemVariables = true)
	{
		if (expandSystemVariables && _StartService != null)
			command = VariableHelper.ExpandVariables(command, _StartService.SystemDictionary);
		string before = _Stub?.Tool?.AllText ?? "";
		var result = Session.ExecuteCommandFormat("{0}", command);
		string after = _Stub?.Tool?.AllText ?? "";
		string stubOutput = after.Length > before.Length && after.StartsWith(before) ? after.Substring(before.Length) : "";
		return new SimpleGDBCommandResult
		{
			MainStatus = result?.ResultClass,
			StubOutput = stubOutput.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
		};
	}

	public void ResumeAndWaitForStop(int timeout)
	{
		StepAndWaitForStop(StepKind.ResumeUnconditionally, timeout);
	}

	public void StepAndWaitForStop(StepKind kind, int timeout)
	{
		using (var awaiter = InterceptFirstStoppedEvent())
		{
			var result = Session.ExecuteMi(kind == StepKind.StepInstruction ? "-exec-step-instruction" : "-exec-continue");
			if (result == null || !result.Succeeded)
				throw new Exception("Cannot resume the target: " + result?.ErrorMessage);
			if (!awaiter.WaitForStop(timeout))
				throw new TimeoutException("The target did not stop within " + timeout + " ms");
		}
	}

	public void SendInformationalOutput(string line)
	{
		Context.ReportLine(line, OutputLineType.Info);
	}

	/// <summary>
	/// Trace engine boundary: the client of the session's instruction trace, which the Live Tracing
	/// window reads. The instruction-trace engine (EmbeddedTraceClient and the tracer under it) is
	/// not in this build, so an embedded session has none: null.
	/// </summary>
	public ICoverageFunctionFinder GetTracingClient() => null;

	/// <summary>
	/// Profiler engine boundary: the embedded profiler's backend that the Live Profiling window
	/// follows. The embedded profiler (its sampling backend and sample stream) is not in this
	/// build, so an embedded session has none: null.
	/// </summary>
	public IProfilerSource GetProfilerBackend() => null;

	/// <summary>
	/// The progress of a programming sequence, written to the session's output.
	/// </summary>
	class LoadProgress : ILoadProgressReporter
	{
		readonly DebugLaunchContext _Context;
		readonly string _Caption;
		readonly string[] _Stages;
		int _Stage, _ReportedTenths;

		public LoadProgress(DebugLaunchContext context, string caption, string[] stages)
		{
			_Context = context;
			_Caption = caption;
			_Stages = stages ?? new string[0];
			_Context.ReportLine(caption + (_Stages.Length > 0 ? ": " + _Stages[0] : ""), OutputLineType.Info);
		}

		public void ReportTaskCompletion(bool successful)
		{
			_Stage++;
			_ReportedTenths = 0;
			if (successful && _Stage < _Stages.Length)
				_Context.ReportLine(_Caption + ": " + _Stages[_Stage], OutputLineType.Info);
		}

		/// <summary>
		/// Writes the progress of the current stage at each further tenth.
		/// </summary>
		public void ReportTaskProgress(long progress, long maxProgress, string additionalInfo = null)
		{
			if (maxProgress <= 0)
				return;
			int tenths = (int)(Math.Min(progress, maxProgress) * 10 / maxProgress);
			if (tenths <= _ReportedTenths)
				return;
			_ReportedTenths = tenths;
			_Context.ReportLine(_Caption + ": " + (tenths * 10) + "%" + (string.IsNullOrEmpty(additionalInfo) ? "" : " (" + additionalInfo + ")"), OutputLineType.Info);
		}

		public void AppendLogLine(string text) => _Context.ReportLine(text, OutputLineType.Info);

		public void ReportException(Exception ex) => _Context.ReportLine(_Caption + ": " + ex.Message, OutputLineType.Error);

		public bool IsAborted => _Context.StopRequested;

		public event ThreadStart Aborted;
		public event ThreadStart Disposed;

		public void Dispose() => Disposed?.Invoke();
	}

	/// <summary>
	/// The embedded profiler framework's context of the session (RealTimeWatchBackend's function
	/// timing, RTOS threads and objects); null while no framework host fills one (ProfilerContext).
	/// </summary>
	public ProfilerContext Profiler { get; set; }

	ILegacyMemoryAccessor _LiveMemory;
	ILiveMemoryEvaluator _LiveMemoryEvaluator;

	/// <summary>
	/// The debug method's live memory engine (a second connection to the GDB stub), started on first
	/// use; null when the stub has none.
	/// </summary>
	public ILegacyMemoryAccessor LiveMemory
	{
		get
		{
			if (_LiveMemory == null && _Stub != null)
			{
				_LiveMemoryEvaluator = _Stub.CreateLiveMemoryEvaluator(_StartService);
				if (_LiveMemoryEvaluator != null)
				{
					_LiveMemoryEvaluator.Start();
					_LiveMemory = new FlashPatcherTester.LiveMemoryRegisterAccessor(_LiveMemoryEvaluator);
				}
			}
			return _LiveMemory;
		}
	}

	/// <summary>
	/// The debug method that the session started the stub of (null before ApplySettings).
	/// </summary>
	public ConfiguredDebugMethod DebugMethod => _DebugMethod;

	readonly Dictionary<int, DebugOption> _Channels = new Dictionary<int, DebugOption>();

	/// <summary>
	/// Makes option the receiver of the data that the target writes to the channel (a semihosting
	/// report channel, the real-time watch packets); it replaces an earlier receiver of the channel.
	/// </summary>
	public void ApplyOptions(int index, DebugOption option)
	{
		lock (_Channels)
			_Channels[index] = option;
	}

	/// <summary>
	/// The target's output as the stub passes it to GDB (the "@" records: semihosting and other
	/// output that the stub forwards) goes to the receivers of the channels. The stub delivers one
	/// stream, so each receiver gets it under the channel it was registered for.
	/// </summary>
	void OnGdbOutput(ResponseSession session, GdbEventTarget target, GdbStreamKind kind, string text, object context, DateTime time)
	{
		if (kind != GdbStreamKind.TargetOutput || text == null || !text.StartsWith("@\""))
			return;
		// GDB prints each byte above 127 as an octal escape, so every unescaped char is one byte.
		byte[] data = System.Text.Encoding.GetEncoding(28591).GetBytes(KeyValueSplitter.Unescape(text.Substring(1)));
		lock (_Channels)
			foreach (var channel in _Channels)
				channel.Value.WriteChannelData(channel.Key, data, 0, data.Length);
	}

	/// <summary>
	/// Called at each stage of a report: waits until the data that is being passed to the receivers
	/// has reached them and lets them pass on what they hold.
	/// </summary>
	public void Start()
	{
		lock (_Channels)
			foreach (var option in _Channels.Values)
				option.Flush();
	}

	/// <summary>
	/// The program's output goes to the terminal (it becomes the program's console of the session).
	/// </summary>
	public void Attach(NullTerminal terminal)
	{
		SetInferiorTerminal(terminal, GdbLogSink.LogLevel.Program);
	}

	/// <summary>
	/// The session attaches to the program already running on the device (it did not start it from
	/// its entry point).
	/// </summary>
	public bool IsAttached() => SessionLaunchOptions?.SpecialStartMode == ZalmeZa.Debugging.DebugSessionStartMode.Attach;

	/// <summary>
	/// Resets the device through the stub (ResetCommand); with enable the program then runs, else it
	/// stays stopped for the next test to begin.
	/// </summary>
	public void Enable(bool enable)
	{
		RunGDBCommand(ResetCommand);
		string error;
		if (enable && !Session.TryContinue(out error))
			throw new Exception("Cannot resume the target after the reset: " + error);
	}

	/// <summary>
	/// The chronometer: no debug method or device of this build names a cycle counter to read, so
	/// the session has none.
	/// </summary>
	DebugSettings2 IDebugController.Settings => null;

	/// <summary>
	/// Ends the passing of the target's output: each receiver passes on what it holds and is
	/// forgotten.
	/// </summary>
	public void Detach()
	{
		lock (_Channels)
		{
			foreach (var option in _Channels.Values)
				option.Flush();
			_Channels.Clear();
		}
	}

	/// <summary>
	/// The names that the controller leaves out; the session excludes none.
	/// </summary>
	public HashSet<string> ExcludedNames { get; } = new HashSet<string>();

	/// <summary>
	/// The session sets no timeout of its own.
	/// </summary>
	public int? Timeout => null;
}
