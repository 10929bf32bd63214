using System.Linq;

/// <summary>
/// The IDE's wrapper of one running GDB debug session. When a session starts or changes state,
/// the tool windows (GDB session, registers, real-time watch, profiler, terminals) are handed
/// this wrapper to attach to it; commands that act on the running session (step over
/// interrupts, restart device) hold it while it lasts.
/// </summary>
public class GdbCompletionHost
{
	/// <summary>
	/// The GDB session that the wrapper stands for.
	/// </summary>
	public readonly GdbSession2 Session;

	/// <summary>
	/// The consoles of the session (its program, its gdbserver, GDB's own output), which the IDE's
	/// console windows show.
	/// </summary>
	public VisualGDB.Add_In.ConsoleManager Consoles { get; } = new VisualGDB.Add_In.ConsoleManager();

	/// <summary>
	/// Raised when the session is about to close, so that what hangs on it can save its settings.
	/// </summary>
	public event System.EventHandler CloseRequested;

	public GdbCompletionHost(GdbSession2 session)
	{
		Session = session;
	}

	internal GdbCompletionHost(GdbSession2 session, DebugLaunchContext context)
		: this(session)
	{
		Context = context;
	}

	/// <summary>
	/// The launch that started the session: the project, its debug session (Configuration) and
	/// the user's preferences of it; null for a session made over a GDB that was started otherwise.
	/// </summary>
	internal DebugLaunchContext Context { get; }

	/// <summary>
	/// The launch of the session as the IDE's tool windows read it (014: the session's Launch): the
	/// project's contexts (ProjectContext4, PathSegments) and its debug session object (q).
	/// </summary>
	internal DebugLaunchContext Settings => Context;

	/// <summary>
	/// The project's settings with the launched configuration applied (ProjectContext4.Configuration),
	/// whose device terminal and hosts the session's terminal windows use; null for a session made
	/// over a GDB that was started otherwise.
	/// </summary>
	public VisualGDB.VisualGDBProjectSettings2 GetDeviceSettings() => ((ProjectContext4)Context)?.Configuration;

	LiveWatchEngine _LiveWatchEngine;

	/// <summary>
	/// The live watch engine of the session (the Live Watch window reads through it): the symbols
	/// of the launched program and the session's memory reads.
	/// </summary>
	public LiveWatchEngine GetLiveWatchEngine() => _LiveWatchEngine ?? (_LiveWatchEngine = new LiveWatchEngine(Session, Context?.LaunchOptions?.ProjectInfo?.TargetPath));

	/// <summary>
	/// The commands that the user ran in the session's window.
	/// </summary>
	public GdbCommandHistory History { get; } = new GdbCommandHistory();

	bool _StepOverInterrupts;

	/// <summary>
	/// Whether interrupts (or the other threads) are kept from running while the user steps. The
	/// debug session says how (its StepContext); turning it on or off sends the command that does it
	/// to GDB at once.
	/// </summary>
	public bool StepOverInterrupts
	{
		get => _StepOverInterrupts;
		set
		{
			if (_StepOverInterrupts == value)
				return;
			_StepOverInterrupts = value;
			string command = value ? Context?.Configuration?.StepContext?.EnableCommand : Context?.Configuration?.StepContext?.DisableCommand;
			if (!string.IsNullOrEmpty(command))
				Session.ExecuteMi(command);
			ConnectionStatesChanged?.Invoke(this, System.EventArgs.Empty);
		}
	}

	/// <summary>
	/// Raised when a setting of the connection changes (StepOverInterrupts).
	/// </summary>
	public event System.EventHandler ConnectionStatesChanged;

	/// <summary>
	/// The user asked to edit the path mappings of the session's project; the IDE opens them.
	/// </summary>
	public event System.EventHandler EditMappingsRequested;

	/// <summary>
	/// The user asked why breakpoints (those in the given file, or all when it is null) are not
	/// bound; the IDE runs the diagnostics.
	/// </summary>
	public event System.Action<GdbCompletionHost, string> VerifyBreakpointsRequested;

	/// <summary>
	/// The user asked to reset the debugged device; the IDE resets it through the session's
	/// debug method.
	/// </summary>
	public event System.EventHandler ResetDeviceRequested;

	/// <summary>
	/// The handler runs once the session's GDB has ended.
	/// </summary>
	public void AddClosedHandler(System.EventHandler handler)
	{
		Session.SessionEnded += s => handler(this, System.EventArgs.Empty);
	}

	/// <summary>
	/// The GDB session that the IDE's commands act on (014: GetCommandScope).
	/// </summary>
	public GdbSession2 GetSession() => Session;

	/// <summary>
	/// Where the program is to stop when the IDE next resumes it (DebugIntegration.Continue sets it
	/// for the length of the IDE's Go): the resume places a temporary breakpoint there
	/// (SessionAdapter), which GDB deletes once it is hit; null resumes plainly.
	/// </summary>
	public string TemporaryBreakpoint { get; set; }

	int _InstructionStepPending;

	/// <summary>
	/// The next step that the IDE requests steps one instruction (DebugIntegration.StepInto).
	/// </summary>
	public void PrepareInstructionStep() => System.Threading.Interlocked.Exchange(ref _InstructionStepPending, 1);

	/// <summary>
	/// Whether the step being made was prepared as an instruction step; the request is used up.
	/// </summary>
	internal bool TakeInstructionStep() => System.Threading.Interlocked.Exchange(ref _InstructionStepPending, 0) != 0;

	GdbProgramContext _CommandContext;

	/// <summary>
	/// The context of the debugged program while GDB runs; null once GDB has ended.
	/// </summary>
	internal SessionContext GetCommandContext()
	{
		if (Session.GdbExited)
			return null;
		return _CommandContext ?? (_CommandContext = Session is AndroidTarget android ? new AndroidDebugContext(android) : new GdbProgramContext(Session));
	}

	GdbMemoryAccessor _MemoryAccessor;

	/// <summary>
	/// The program's memory as the memory windows read and write it.
	/// </summary>
	public VisualGDB.Interfaces.Plugins.IBackgroundMemoryAccessorEx GetMemoryAccessor() => _MemoryAccessor ?? (_MemoryAccessor = new GdbMemoryAccessor(this));

	/// <summary>
	/// A range of memory that a memory window asked to watch: in the visual watch (Count values,
	/// one array), or as a live variable (one value); Expression is the C expression of the range
	/// and ScalarType the type of its values.
	/// </summary>
	public class MemoryWatchRequest
	{
		public readonly ulong Start;
		public readonly int Count;
		public readonly string Expression;
		public readonly VisualGDBExtensibility.LiveWatch.ScalarVariableType ScalarType;
		public readonly bool Live;

		public MemoryWatchRequest(ulong start, int count, string expression, VisualGDBExtensibility.LiveWatch.ScalarVariableType scalarType, bool live)
		{
			Start = start;
			Count = count;
			Expression = expression;
			ScalarType = scalarType;
			Live = live;
		}
	}

	/// <summary>
	/// A memory window asked to watch a range; the IDE adds it to the visual watch or the live
	/// variables.
	/// </summary>
	public event System.EventHandler<MemoryWatchRequest> MemoryWatchRequested;

	/// <summary>
	/// A memory window asked to show where a region of the program comes from (its symbol); the IDE
	/// goes there.
	/// </summary>
	public event System.Action<GdbCompletionHost, GalleRio.AnnotatedMemoryRegion> GoToMemoryRegionRequested;

	public void OnMemoryWatchRequested(MemoryWatchRequest request) => MemoryWatchRequested?.Invoke(this, request);

	public void OnGoToMemoryRegionRequested(GalleRio.AnnotatedMemoryRegion region) => GoToMemoryRegionRequested?.Invoke(this, region);

	public void OnEditMappingsRequested() => EditMappingsRequested?.Invoke(this, System.EventArgs.Empty);

	public void OnVerifyBreakpointsRequested(string file) => VerifyBreakpointsRequested?.Invoke(this, file);

	public void OnResetDevice() => ResetDeviceRequested?.Invoke(this, System.EventArgs.Empty);

	/// <summary>
	/// Where the sources of the session's symbols come from (downloaded copies of remote files).
	/// </summary>
	public SymbolRegistry SymbolRegistry { get; } = new SymbolRegistry();

	/// <summary>
	/// Adds the path mapping rule that the path repair wizard made (null when the user cancelled it)
	/// to the project settings given, or with null to those of the session's project, and saves
	/// them; the running session maps its files by the rule at once.
	/// </summary>
	public void RunImportDownloadedSourceWizard(VisualGDBProjectHelpers.SourceDirMappingEntry rule, VisualGDB.VisualGDBProjectSettings2 settings)
	{
		if (rule == null)
			return;
		var project = (ProjectContext4)Context;
		settings = settings ?? project?.ProjectSettings;
		if (settings?.Project == null)
			return;
		settings.Project.CustomSourceDirectories.Directories.Add(rule);
		settings.SaveOrThrow();
		var current = project?.Configuration?.Project?.CustomSourceDirectories;
		if (current != null && current != settings.Project.CustomSourceDirectories)
			current.Directories.Add(rule);
	}

	/// <summary>
	/// Before the generic report of a failed session (GDB crashed, or no breakpoint was hit): a
	/// failure whose cause the GDB log names and that has a help article of its own is explained by
	/// that article instead, which the user may open. True when such help was offered; the generic
	/// report is then not shown.
	/// </summary>
	public static bool TryShowFailureHelp(GdbLogSink log, ZalmeZa.Commands.RemoteHostSettings host, VisualGDB.VisualGDBProjectSettings2 settings)
	{
		var lines = log?.GetLogLines(GdbLogSink.LogSource.Debugger);
		if (lines == null || host == null)
			return false;

		// A program on a remote host whose symbols GDB could not read stops at no breakpoint.
		if (!lines.Any(l => l.Contains("no debugging symbols found") || l.Contains("No symbol table is loaded")))
			return false;

		if (Dialogs2.AskYesNo("GDB could not load the debugging symbols of the program on " + host.HostName + ", so breakpoints cannot be set. Do you want to see how to fix it?"))
			HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.LinuxSymbolsLoad);
		return true;
	}

	/// <summary>
	/// The test run that drives the session (the integration tests it replays); null for a
	/// session that runs no tests.
	/// </summary>
	internal TestRunnerBase GetTestRun() => Context?.TestRun;

	/// <summary>
	/// The test framework of the session's project; null when the project has none.
	/// </summary>
	public TestFrameworkSettings TestFramework => Context?.TestFramework;
}
