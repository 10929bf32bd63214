/*
 * Drives a GDB/MI or LLDB debugger over a line-based channel. It sends commands, matches each
 * reply line to the command waiting for it, and turns asynchronous records into thread, breakpoint
 * and stop events. LineReceived is the single entry point for incoming lines, and ExecuteRaw is
 * the path most outgoing commands take: executionLock serializes them, and each waits on the
 * current CommandState's completion handle. The nested ExecutionState tracks whether the target is
 * resuming, running, analyzing a stop or stopped, and it counts outstanding holds. A stop is
 * delivered only when no hold is open, and a resume requested under a hold is stored and replayed
 * once the last hold ends. AttachTransport must be called first, because it runs the version and
 * feature detection that later parsing and settings rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

using static MiOutput;

public partial class ResponseSession : ILineListener, IDisposable
{
    /// <summary>
    /// The channel commands go out on and interrupts are sent through. It stays null until
    /// AttachTransport, and ExecuteRaw refuses every command while it is null. Dispose clears it.
    /// </summary>
    private CommandChannel transport;
    /// <summary>
    /// Sends the heartbeat that interrupts a running target, both for RequestBreakIn and for
    /// ResumeGate.TryHold. When it is null, neither can stop a running target.
    /// </summary>
    private IInterruptHandler interruptHandler;
    /// <summary>
    /// Set when a stop reports one of the exit reasons. IsGdbTerminated uses it to tell a debugger
    /// that died from one that ended after its program exited.
    /// </summary>
    private bool targetExited;
    /// <summary>
    /// ExecuteRaw compares commands with this exact string to substitute a queued signal, and
    /// ExecutionState.QueueContinue stores it as the pending resume. A variant such as
    /// "-exec-continue -a" does not match the comparison.
    /// </summary>
    private const string ContinueCommand = "-exec-continue";
    protected readonly GDBController.GDBSettings Settings;
    public IThreadMapper ThreadMapper;
    /// <summary>
    /// Collects the reply lines of the command in flight. It is guarded by commandLock, and
    /// ExecuteRaw reuses it through Restart whenever it is already a SingleResponseCollector.
    /// </summary>
    private CommandState currentCommand;
    /// <summary>
    /// Only the first "thread-group-added" id is kept; later groups do not replace it.
    /// </summary>
    private string threadGroupId;
    private SessionProvider sessionProvider;
    private ResumeGate resumeGate;
    private GdbVersion version;
    private bool outputStarted;
    /// <summary>
    /// While true, LineReceived drops every line after raising RawLineReceived, until a result line
    /// (starting with '^') ends the skip.
    /// </summary>
    private bool skippingVersionOutput;
    /// <summary>
    /// Incremented for every "*stopped" record, including those later dropped as spurious.
    /// </summary>
    private int stopCount;
    /// <summary>
    /// Together with contextCheckName, this times the gap between a console line that matches
    /// ContextCheckRegex and the next console line. ThreadElapsed reports that gap.
    /// </summary>
    private DateTime contextCheckTime;
    private string contextCheckName;
    /// <summary>
    /// The result variable that the last stop reported, with its thread. A stop without one resets
    /// it to the default value.
    /// </summary>
    private FrameArgs lastResultVariable;
    private string stopFunction;
    private bool entryPointReached;
    /// <summary>
    /// Reset to null on every dispatched stop, and set again by MapAndRegisterThread when a mapper
    /// translates a thread id.
    /// </summary>
    protected int? MappedThreadId;
    private bool usePlaceholderThread;
    /// <summary>
    /// Because this value is negative, a DebugThread built from it has HasThread false.
    /// ExecuteFrameSensitive therefore tests IsPlaceholder separately.
    /// </summary>
    public const int PlaceholderThreadId = -99;
    /// <summary>
    /// Each unit makes one later TryExecuteCommand skip sending its command and report a stop
    /// instead.
    /// </summary>
    private int ignoredCommandCount;
    /// <summary>
    /// Non-null while a hidden step is in progress. The next stop then sets this event instead of
    /// being delivered to StopReceived handlers.
    /// </summary>
    private ManualResetEvent hiddenStepEvent;
    /// <summary>
    /// C# locks are re-entrant, and ExecuteRaw raises WaitRequested and CommandSent while holding
    /// executionLock. This flag makes a nested command from those handlers return null instead of
    /// sending a second command while the first is still open.
    /// </summary>
    private bool commandRunning;
    /// <summary>
    /// Counts ExecuteRaw calls in progress across all sessions, early refusals included. Each call
    /// increments it on entry and decrements it in a finally block.
    /// </summary>
    public static int RawCommandCount;
    /// <summary>
    /// Sent by SendKeepAlive straight to the channel with token 000. No reply collector waits for
    /// it.
    /// </summary>
    public const string KeepAliveCommand = "000-data-evaluate-expression 0";
    /// <summary>
    /// Set by RequestBreakIn and cleared by every stop. While it is set, a SIGINT or SIGTRAP stop,
    /// or a default stop from ReportStopOrDefault, is reported as BreakInCompleted.
    /// </summary>
    private bool breakInRequested;
    /// <summary>
    /// When it returns true, RequestBreakIn treats a stopped target as running, and ReleaseHold
    /// continues and then breaks in instead of delivering the stored stop.
    /// </summary>
    public Func<bool> InterruptCondition;
    /// <summary>
    /// Raised and lowered by ExecutionCounter scopes. A positive count is passed to SendHeartbeat
    /// by RequestBreakIn.
    /// </summary>
    private int commandScopeCount;
    private Thread keepAliveThread;
    private bool terminating;
    private int? exitCode;
    private bool gdbExited;
    /// <summary>
    /// Time of the last "*running" record. WaitForSettle uses it so that a break-in is not sent too
    /// soon after the target starts.
    /// </summary>
    private DateTime resumeTime;
    /// <summary>
    /// When set, TryAcquireSession waits for a real hold even in async mode, instead of handing out
    /// a NullSession.
    /// </summary>
    private bool forceSynchronousHolds;
    /// <summary>
    /// Consumed once by ExecuteRaw, which replaces the next exact ContinueCommand with "signal
    /// &lt;name&gt;".
    /// </summary>
    private string pendingSignal;
    public TimeoutDecisionCallback TimeoutCallback;
    protected readonly RegexPatterns Patterns;
    /// <summary>
    /// Set by '&amp;' lines that report hardware breakpoint errors, and cleared before each command
    /// and on "^running". It selects the message used when a resume is aborted.
    /// </summary>
    private bool hardwareBreakpointFailure;
    private bool suppressModuleEvents;
    private IPromptHandler promptHandler;
    private GDBController.ModalPrompt pendingPrompt;
    private string lastLine;
    /// <summary>
    /// The stop-on-solib-events value last sent. It starts false, and UpdateSolibEventSettings
    /// sends a change only when the wanted value differs.
    /// </summary>
    private bool stopOnSolibEvents;
    /// <summary>
    /// The debugger's own thread id from the last mapped stop, before mapping.
    /// ExecuteFrameSensitive falls back to it when a frame is given without a thread.
    /// </summary>
    private int lastRawThreadId;
    private int processId;

    /// <summary>
    /// Returns the handler that was in place, so a caller can restore it later.
    /// </summary>
    public IInterruptHandler SwapInterruptHandler(IInterruptHandler newHandler)
    {
        IInterruptHandler previous = interruptHandler;
        interruptHandler = newHandler;
        return previous;
    }

    public string ThreadGroupId
    {
        get { return threadGroupId; }
    }

    /// <summary>
    /// Set on "*running" and reset on "*stopped". WaitForSettle waits on it before sending a
    /// break-in.
    /// </summary>
    private ManualResetEvent runningEvent = new ManualResetEvent(false);
    /// <summary>
    /// Mapped thread ids already announced through ThreadCreated. MapAndRegisterThread stores true
    /// and UpdateThreadFlags stores false; only the keys are read here.
    /// </summary>
    private Dictionary<int, bool> knownThreads = new Dictionary<int, bool>();
    private object commandLock = new object();
    /// <summary>
    /// Token for ExecuteParallel. Each command it sends consumes one value, starting at 1000, and
    /// the counter is never reset.
    /// </summary>
    private ulong nextToken = 1000ul;
    /// <summary>
    /// Held for the whole send-and-wait of a command, so only one reply collector is active at a
    /// time.
    /// </summary>
    private object executionLock = new object();
    protected MiOutput Parser = new MiOutput();
    /// <summary>
    /// Names from the "features" list of -list-features. Only presence matters; every stored value
    /// is true.
    /// </summary>
    private Dictionary<string, bool> features = new Dictionary<string, bool>();
    /// <summary>
    /// Set once by the first received line. AttachTransport can wait on it before starting
    /// detection.
    /// </summary>
    private ManualResetEvent outputEvent = new ManualResetEvent(false);
    /// <summary>
    /// The current run of consecutive console ('~') lines. Any other record clears it, so a prompt
    /// is rebuilt only from the latest run.
    /// </summary>
    private List<string> consoleLines = new List<string>();
    /// <summary>
    /// Thread exits that arrive from LLDB while resuming. They are raised at the next "*stopped",
    /// or dropped if the same thread is created again first.
    /// </summary>
    private HashSet<KeyValuePair<int, string>> delayedThreadExits = new HashSet<KeyValuePair<int, string>>();
    /// <summary>
    /// Taken from the thread-id of each stop; it is -1 when the stop names no thread.
    /// </summary>
    private int currentThreadId = 1;
    private List<IRequestFilter> stopFilters = new List<IRequestFilter>();
    /// <summary>
    /// Starts true and is cleared by each delivery that reaches DeliverStop, but not by a stop
    /// consumed by a hidden step.
    /// </summary>
    private bool stopPending = true;
    /// <summary>
    /// Makes the test and the decrement of ignoredCommandCount one step, so two callers cannot both
    /// use up a single count.
    /// </summary>
    private object ignoreLock = new object();
    private readonly ExecutionState state = new ExecutionState();
    /// <summary>
    /// Also serves as the lock object for thread and frame selection. SwitchThread, SelectFrame and
    /// ExecuteFrameSensitive nest it re-entrantly.
    /// </summary>
    private SelectionState selection = new SelectionState();
    /// <summary>
    /// The auto-solib-add value last sent; it starts true.
    /// </summary>
    private bool autoSolibAdd = true;

    public ResponseSession(RegexPatterns patterns, GDBController.GDBSettings settings)
    {
        // Passing null settings gives a default GDBSettings instance, so Settings is never null.
        Settings = settings ?? new GDBController.GDBSettings();
        Patterns = patterns;
        sessionProvider = new SessionProvider { Owner = this };
        // ResumeGate subscribes to StopPrepared here, so holds waiting for a stop are granted
        // during every stop's handlers.
        resumeGate = new ResumeGate(this);
        // StopReady fires from ExecutionState's deferred dispatcher thread once a consolidated
        // release is due.
        state.StopReady += OnStopReady;
    }

    public GdbVersion VersionInfo
    {
        get { return version; }
    }

    protected virtual void OnSessionStarted()
    {
        // Version detection tries LLDB first. The LLDB patterns are matched against the console
        // output of -gdb-version, and group 2 of the first matching line becomes the version
        // string.
        CommandResult result = ExecuteMiCapturingOutput("-gdb-version");
        if (result != null && result.Succeeded && result.ConsoleOutput.Count > 0)
        {
            foreach (string line in result.ConsoleOutput)
            {
                RegexMatch match = Patterns.LldbVersionRegex.Match(line);
                if (!match.Success)
                    match = Patterns.LldbVersionAltRegex.Match(line);
                if (match.Success)
                {
                    version = new GdbVersion(match.Groups[2].ToString(), false);
                    break;
                }
            }
        }

        // When no LLDB line matched, the GDB "version" command is parsed, and three numeric groups
        // become major, minor and patch.
        if (!version.IsValid)
        {
            result = ExecuteCommandFormat("version");
            if (result?.Succeeded == true && result.ConsoleOutput != null)
            {
                foreach (string s in result.ConsoleOutput)
                {
                    RegexMatch match = Patterns.GdbVersionRegex.Match(s);
                    if (match.Success)
                    {
                        version = new GdbVersion(int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), true);
                        break;
                    }
                }
            }
        }

        if (version.IsValid)
        {
            // Unless auto-detection is disabled, Settings.Features is replaced with defaults for
            // the detected version. This is why ProcessFeatures and the option changes below must
            // come after it.
            if (!Settings.Features.DisableAutoDetection)
                Settings.Features = new GDBController.GDBFeatures(version.Version, version.IsLldb);

            // Only GDB is warned, for example version "7.1", which compares below "7.2".
            if (!version.IsLldb && VersionComparer.Compare(version.Version, "7.2", false) < 0)
                WriteLog("Warning: you are using an old GDB (" + version.ToString() + ") that has known issues. Please update to a newer version.", true, GdbStreamKind.Warning, null, DateTime.MinValue);
        }

        if (version.IsLldb)
        {
            // An LLDB older than 3.7 is reported as unsupported, but setup still continues.
            if (VersionComparer.Compare(version.Version, "3.7", false) < 0)
                WriteLog("LLDB " + version.Version + " is not supported. Please update to LLDB 3.7 or later", true, GdbStreamKind.Error, null, DateTime.Now);
            else
                WriteLog("Detected LLDB " + version.Version, true, GdbStreamKind.Notice, null, DateTime.Now);

            // LLDB always turns on async mode. The target-async request below can still revert it.
            Settings.EnableAsyncExecutionMode = true;
        }

        {
            // Records each string in the "features" list. If the command fails or has no results,
            // the set stays empty and every HasFeature call returns false.
            MiResponse featureResponse = ExecuteDoneCommand("-list-features");
            if (featureResponse?.Results != null)
            {
                IEnumerable<MiValue> featureList = featureResponse.Results.GetList("features");
                if (featureList != null)
                {
                    foreach (MiValue featureObj in featureList)
                    {
                        string featureName = featureObj.AsString();
                        if (featureName != null)
                            features[featureName] = true;
                    }
                }
            }

            ProcessFeatures();

            if (Settings.EnableAsyncExecutionMode)
            {
                // If the debugger rejects a mode, the setting is reverted, so the rest of the
                // session uses synchronous or all-stop behavior.
                CommandResult asyncResult = SetGdbOption("target-async", "on");
                if (asyncResult == null || !asyncResult.Succeeded)
                {
                    Settings.EnableAsyncExecutionMode = false;
                    LogError("Cannot enable asynchronous mode. Reverting back to synchronous mode.");
                }
            }

            if (Settings.EnableNonStopMode)
            {
                CommandResult nonStopResult = SetGdbOption("non-stop", "on");
                if (nonStopResult == null || !nonStopResult.Succeeded)
                {
                    Settings.EnableNonStopMode = false;
                    LogError("Cannot enable non-stop mode. Reverting back to all-stop mode.");
                }
            }

            if (Settings.EnableVerboseMode)
                SetGdbOption("verbose", "on");

            if (Settings.EnablePrettyPrinters)
                ExecuteMi("-enable-pretty-printing");

            // A limit of zero or less leaves the backtrace limit unchanged.
            if (Settings.BacktraceFrameLimit > 0)
                SetGdbOption("backtrace limit", Settings.BacktraceFrameLimit.ToString());

            if (Settings.EnableAbsolutePathReporting)
                SetGdbOption("filename-display", "absolute");

            // Sends the initial solib settings. UpdateSolibEventSettings writes to the channel
            // directly and does not wait for replies.
            UpdateSolibEventSettings();
        }
    }

    /// <summary>
    /// Only turns flags on. A flag already set by auto-detection is never cleared here.
    /// </summary>
    private void ProcessFeatures()
    {
        if (HasFeature(GdbFeatureNames.ThreadInfo))
            Settings.Features.ThreadInfoSupported = true;

        if (HasFeature(GdbFeatureNames.DataReadMemoryBytes))
            Settings.Features.ByteLevelMemoryCommandsAvailable = true;
    }

    public bool HasFeature(string featureName)
    {
        return features.ContainsKey(featureName);
    }

    /// <summary>
    /// Only the first channel is accepted; a second call returns false and changes nothing. With
    /// waitForOutput, the method waits up to 5 seconds for the first incoming line and then runs
    /// detection whether or not a line arrived.
    /// </summary>
    public bool AttachTransport(CommandChannel channel, bool waitForOutput = false)
    {
        if (transport != null)
            return false;

        transport = channel;

        if (waitForOutput)
            outputEvent.WaitOne(5000, false);
        OnSessionStarted();
        return true;
    }

    /// <summary>
    /// True only when the debugger process ended without a stop that reported the program's exit.
    /// </summary>
    public bool IsGdbTerminated { get { return gdbExited && !targetExited; } }

    /// <summary>
    /// Marks the session terminating first, so that waiting loops in ExecuteRaw give up and new
    /// commands are refused. The in-flight command is then cancelled under commandLock to release
    /// its waiter.
    /// </summary>
    public void SessionTerminated(CommandChannel channel, int? exitStatusCode)
    {
        MarkTerminating();
        lock (commandLock)
        {
            currentCommand?.Cancel();

            exitCode = exitStatusCode;
            gdbExited = true;
        }

        SessionEnded?.Invoke(this);
    }

    public bool IsAccepting { get { return !terminating; } }

    /// <summary>
    /// Unescapes from the first double quote to the end of the text. For example, msg="a\"b" passes
    /// "a\"b" to Unescape. Text without a quote, or null text, gives null.
    /// </summary>
    public static string ExtractQuotedText(string text)
    {
        if (text == null)
            return null;

        int start = text.IndexOf('"');
        if (start != -1)
            return KeyValueSplitter.Unescape(text.Substring(start));

        return null;
    }

    /// <summary>
    /// LogNotice and LogError stamp entries with DateTime.MinValue and LogDebug with the current
    /// time. All three are logged as incoming, so they go to the Primary target.
    /// </summary>
    public void LogNotice(string message)
    {
        WriteLog(message, true, GdbStreamKind.Notice, null, DateTime.MinValue);
    }
    public void LogDebug(string message)
    {
        WriteLog(message, true, GdbStreamKind.Debug, null, DateTime.Now);
    }
    public void LogError(string message)
    {
        WriteLog(message, true, GdbStreamKind.Error, null, DateTime.MinValue);
    }

    /// <summary>
    /// Sets outputEvent only on the first line. Later calls do nothing.
    /// </summary>
    private void SignalOutputStarted()
    {
        if (!outputStarted)
        {
            outputEvent.Set();
            outputStarted = true;
        }
    }

    public int StopCount
    {
        get { return stopCount; }
        private set { stopCount = value; }
    }

    /// <summary>
    /// Routes one line by its first character after the current command has had a chance to rewrite
    /// it: '^' result, '@' target output, '~' console, '=' notification, '*' exec state, '&amp;'
    /// log. Log entries use the original line, while routing uses the rewritten one.
    /// </summary>
    public void LineReceived(CommandChannel channel, SwitchState kind, string line)
    {
        if (string.IsNullOrEmpty(line))
            return;

        // While the version is still unknown, an echoed -file-exec-and-symbols line starts
        // skipping, which lasts up to and including the next result line.
        if (!version.IsValid && line?.StartsWith("-file-exec-and-symbols") == true)
            skippingVersionOutput = true;

        SignalOutputStarted();

        // Every non-empty line reaches RawLineReceived, including lines skipped afterward.
        RawLineReceived?.Invoke(this, GdbEventTarget.Secondary, GdbStreamKind.Debug, line, null, DateTime.Now);

        string processedLine = line;
        object context = null;

        if (skippingVersionOutput)
        {
            // The result line that ends the skip is itself dropped.
            if (line.StartsWith("^"))
                skippingVersionOutput = false;
            return;
        }

        // The command's context is captured so that log entries for its reply lines can be tied
        // back to it.
        lock (commandLock)
        {
            if (currentCommand != null)
            {
                context = currentCommand.Context;
                currentCommand.ProcessLine(line, ref processedLine);
            }
        }

        // A non-console record ends the console run. Prompt and LastLine therefore describe only ~
        // lines that arrive back to back.
        if (processedLine[0] != '~')
        {
            consoleLines.Clear();
            PendingPrompt = null;
            LastLine = null;
        }

        switch (processedLine[0])
        {
            case '^':
                if (processedLine.StartsWith("^running"))
                {
                    state.SetRunning(false);
                    hardwareBreakpointFailure = false;
                }

                // A resume that gdb aborts is reported as a synthetic stop, so waiters do not
                // hang. The message depends on whether a hardware breakpoint error appeared since
                // the last command or "^running".
                if (state.IsRunningOrResuming && processedLine.StartsWith("^error") && processedLine.Contains("Command aborted"))
                {
                    string message;
                    if (hardwareBreakpointFailure)
                        message = "Failed to resume debugging. Too many hardware breakpoints requested.";
                    else
                        message = "GDB Failed to resume the session. Please check the GDB Session window for errors.";

                    RecordStop(new ItemEventArgs { ThreadId = CurrentThreadId, Reason = GDBController.KnownStopReason.TooManyBreakpoints, Description = message });
                }

                WriteLog(line, true, GdbStreamKind.Result, context, DateTime.Now);
                return;

            case '@':
                WriteLog(line, true, GdbStreamKind.TargetOutput, context, DateTime.Now);
                return;

            case '~':
                LastLine = line;

                // Reports the time elapsed since the previous context-check match, then clears the
                // check so it is reported once.
                if (contextCheckName != null)
                {
                    ThreadElapsed?.Invoke(this, new ThreadElapsedArgs { Elapsed = DateTime.Now - contextCheckTime, Context = contextCheckName });
                    contextCheckName = null;
                }

                RegexMatch m = Patterns.ContextCheckRegex.Match(line);
                if (m.Success)
                {
                    contextCheckName = m.Groups[2].Value;
                    contextCheckTime = DateTime.Now;
                }

                consoleLines.Add(line);

                // When the newest console line matches the prompt pattern, the whole run is
                // rebuilt. Each line loses its leading '~' and is unescaped, then split on
                // newlines. A matching piece sets the pending prefix (group 1). A non-matching
                // piece first flushes any pending prefix, then adds itself. For example, the run
                // [P1, B, P2], with P1 and P2 matching, gives lines [prefix of P1, B], and P2's
                // prefix becomes the prompt's own prefix.
                if (Patterns.ConsolePrefixRegex.IsMatch(line.Trim('~', '"')))
                {
                    var reconstructed = new List<string>();
                    string currentPrefix = null;
                    foreach (string innerLine in consoleLines)
                        foreach (string unescaped in KeyValueSplitter.Unescape(innerLine.Substring(1)).Trim('\n').Split('\n'))
                        {
                            m = Patterns.ConsolePrefixRegex.Match(unescaped);
                            if (m.Success)
                                currentPrefix = m.Groups[1].Value;
                            else
                            {
                                if (currentPrefix != null)
                                {
                                    reconstructed.Add(currentPrefix);
                                    currentPrefix = null;
                                }
                                reconstructed.Add(unescaped);
                            }
                        }
                    PendingPrompt = new GDBController.ModalPrompt(reconstructed, currentPrefix);
                }

                WriteLog(line, true, GdbStreamKind.Console, context, DateTime.Now);
                return;

            case '=':
                WriteLog(line, true, GdbStreamKind.Notification, context, DateTime.Now);
                // A notification that parses goes to HandleAsyncRecord. A parse failure is only
                // logged, as malformed, by ParseRecord.
                MiResponse p = ParseRecord(line, true, false);
                if (p != null)
                {
                    HandleAsyncRecord(p);
                    return;
                }
                break;

            case '*':
                WriteLog(line, true, GdbStreamKind.AsyncExec, context, DateTime.Now);
                MiResponse N = ParseRecord(line, true, false);
                if (N == null)
                    return;
                // Records the resume time for WaitForSettle, moves the state to Running and
                // releases threads waiting in WaitForSettle.
                if (N.RecordClass == "running")
                {
                    resumeTime = DateTime.Now;
                    state.SetRunning(true);
                    runningEvent.Set();
                    return;
                }

                if (N.RecordClass == "stopped")
                {
                    contextCheckName = null;
                    // The stop count and the delayed thread exits are processed even when the stop
                    // itself is then suppressed, so thread lists are current before any stop
                    // handler runs.
                    StopCount++;

                    foreach (KeyValuePair<int, string> delayedThreadExit in delayedThreadExits)
                        ThreadExited?.Invoke(this, delayedThreadExit.Key, delayedThreadExit.Value);
                    delayedThreadExits.Clear();

                    runningEvent.Reset();

                    bool suppress = false;
                    // With filtering enabled, a "*stopped" that arrives while the state is still
                    // Resuming, before "*running", is not handled as a stop.
                    if (Settings.FilterSpuriousStoppedNotifications && state.IsResuming)
                        suppress = true;

                    if (!suppress)
                    {
                        HandleStopped(N);
                        return;
                    }
                }
                break;

            case '&':
                // This exact quit message, received while the target runs, becomes a synthetic
                // SignalReceived stop, because no "*stopped" record will report it.
                if (line == @"&""Quit (expect signal SIGINT when the program is resumed)\n""" && state.IsRunningOrResuming)
                    RecordStop(new ItemEventArgs { ThreadId = CurrentThreadId, Reason = GDBController.KnownStopReason.SignalReceived, Description = "GDB has stopped without reporting a stop reason. Please check the GDB Session window for details." });

                // Hardware breakpoint errors are flagged for the "Command aborted" message above,
                // and they are also logged, unescaped, as errors.
                if (line.Contains("You may have requested too many hardware breakpoints") || line.Contains("Cannot insert hardware breakpoint"))
                {
                    hardwareBreakpointFailure = true;
                    WriteLog(KeyValueSplitter.Unescape(line.Trim('&', ' ')), true, GdbStreamKind.Error, null, DateTime.Now);
                }

                WriteLog(line, true, GdbStreamKind.Log, context, DateTime.Now);
                return;

            default:
                // Prompt lines are not logged. Other unprefixed lines count as malformed for GDB,
                // while for LLDB they are classified by their "error:" or "warning:" prefix and
                // otherwise treated as console text.
                if (!line.StartsWith("(gdb)"))
                {
                    GdbStreamKind type = GdbStreamKind.Malformed;
                    if (version.IsLldb)
                    {
                        if (line.StartsWith("error:"))
                            type = GdbStreamKind.Error;
                        else if (line.StartsWith("warning:"))
                            type = GdbStreamKind.Warning;
                        else
                            type = GdbStreamKind.Console;
                    }
                    WriteLog(line, true, type, context, DateTime.Now);
                }
                break;
        }
    }

    /// <summary>
    /// Turns asynchronous notifications into events. Records without results, or thread records
    /// whose id is missing (read as -1), are ignored.
    /// </summary>
    protected virtual void HandleAsyncRecord(MiResponse notification)
    {
        if (notification == null || notification.Results == null)
            return;

        if (notification.RecordClass == "thread-created")
        {
            int id = notification.Results.GetInt("id", -1);
            if (id == -1)
                return;

            string groupID = notification.Results.GetString("group-id");

            // A create that matches a delayed exit with the same id and group cancels it, and
            // neither event is raised. For example, LLDB reports the exit and then the creation of
            // thread 3 during a resume: nothing is raised for it.
            if (!delayedThreadExits.Remove(new KeyValuePair<int, string>(id, groupID)))
                ThreadCreated?.Invoke(this, id, groupID);
        }
        else if (notification.RecordClass == "thread-exited")
        {
            int id = notification.Results.GetInt("id", -1);
            if (id == -1)
                return;

            string groupID = notification.Results.GetString("group-id");
            // During an LLDB resume, exits wait until the next "*stopped" record.
            if (VersionInfo.IsLldb && state.IsResuming)
            {
                delayedThreadExits.Add(new KeyValuePair<int, string>(id, groupID));
                return;
            }
            ThreadExited?.Invoke(this, id, groupID);
        }
        else if (notification.RecordClass == "thread-group-added")
        {
            string groupID = notification.Results.GetString("id");
            if (threadGroupId == null)
                threadGroupId = groupID;
        }
        else if (notification.RecordClass == "thread-group-started")
        {
            // A missing or zero pid leaves ProcessId unchanged.
            int pid = notification.Results.GetInt("pid", 0);
            if (pid > 0)
                ProcessId = pid;
        }
        else if (notification.RecordClass == "breakpoint-created" ||
                    notification.RecordClass == "breakpoint-deleted" ||
                    notification.RecordClass == "breakpoint-modified")
        {
            if (notification.Results != null)
            {
                TargetCommand e = new TargetCommand { Record = notification };
                switch (notification.RecordClass)
                {
                    case "breakpoint-created":
                        e.ChangeKind = BreakpointChangeKind.Created;
                        break;
                    case "breakpoint-deleted":
                        e.ChangeKind = BreakpointChangeKind.Deleted;
                        break;
                    case "breakpoint-modified":
                        e.ChangeKind = BreakpointChangeKind.Modified;
                        break;
                }

                // Fields are read through dotted paths into the bkpt tuple. The event is raised
                // only when the number is positive and both the type and the original location are
                // present; otherwise the change is dropped.
                e.Number = notification.Results.GetInt("bkpt.number", 0);
                e.BreakpointType = notification.Results.GetString("bkpt.type");
                e.OriginalLocation = notification.Results.GetString("bkpt.original-location");

                if (e.Number > 0 && e.BreakpointType != null && e.OriginalLocation != null)
                    BreakpointChanged?.Invoke(this, e);
            }
        }
    }

    public event EventHandler<TargetCommand> BreakpointChanged;

    public int CurrentThreadId
    {
        get { return currentThreadId; }
        private set { currentThreadId = value; }
    }

    protected void MarkTargetExited()
    {
        targetExited = true;
    }

    public FrameArgs LastResultVariable
    {
        get { return lastResultVariable; }
        private set { lastResultVariable = value; }
    }

    /// <summary>
    /// Converts a "*stopped" record into an ItemEventArgs with a KnownStopReason, a description, a
    /// thread and a function, then hands it to RecordStop.
    /// </summary>
    private void HandleStopped(MiResponse notification)
    {
        // Forgets the selected thread, so the next NeedsThreadSwitch sees a mismatch and runs
        // -thread-select again.
        lock (selection)
            selection.CurrentThread = -1;

        MiValue reasonOutput = notification.GetValue("reason");
        string reason = null;
        string description = null;
        if (reasonOutput != null)
            reason = reasonOutput.AsString();

        GDBController.KnownStopReason summaryReason = GDBController.KnownStopReason.Other;

        // A stop without gdb-result-var resets LastResultVariable to the default, with a null Name
        // and ThreadId 0.
        string varName = notification.GetValue("gdb-result-var")?.AsString();
        if (varName != null)
            LastResultVariable = new FrameArgs(varName, notification.GetValue("thread-id")?.AsString());
        else
            LastResultVariable = default(FrameArgs);

        if (reason == "breakpoint-hit")
        {
            summaryReason = GDBController.KnownStopReason.Breakpoint;
            if (notification.Results != null)
                description = notification.Results.GetString("frame.addr");
        }
        else if (reason == "exited" || reason == "exited-signalled" || reason == "exited-normally")
        {
            targetExited = true;
            summaryReason = GDBController.KnownStopReason.Exited;
        }
        else if (reason?.EndsWith("watchpoint-trigger") == true)
            summaryReason = GDBController.KnownStopReason.DataBreakpoint;
        else if (reason == "end-stepping-range" || reason == "function-finished")
            summaryReason = GDBController.KnownStopReason.StepComplete;
        else if (reason == "shlib-event" || reason == "solib-event")
            summaryReason = GDBController.KnownStopReason.SharedLibraryEvent;
        else if (reason == "signal-received")
        {
            summaryReason = GDBController.KnownStopReason.SignalReceived;
            string sn = notification.Results.GetString("signal-name");
            string sm = notification.Results.GetString("signal-meaning");
            // For example, name "SIGSEGV" with meaning "Segmentation fault" gives "Received a
            // SIGSEGV: Segmentation fault". Without a name, the description stays null.
            if (sn != null)
            {
                if (sm != null)
                    description = string.Format("Received a {0}: {1}", sn, sm);
                else
                    description = string.Format("Received a {0}", sn);
            }
            // After a break-in request, an interrupt-style signal counts as the requested break,
            // not as a signal stop.
            if (breakInRequested && (sn == "SIGINT" || sn == "SIGTRAP"))
                summaryReason = GDBController.KnownStopReason.BreakInCompleted;
        }
        else if (reason == "syscall-entry" || reason == "syscall-return")
        {
            string syscallName = notification.Results.GetString("syscall-name");
            if (syscallName == null)
                description = "Syscall catchpoint triggered";
            else
                description = "Syscall catchpoint triggered:  " + syscallName;
            summaryReason = GDBController.KnownStopReason.Catchpoint;
        }

        // Every stop clears a pending break-in request, whatever its reason.
        breakInRequested = false;
        int stoppedThread = -1;

        MiValue threadValue = notification.GetValue("thread-id");
        // Only a constant thread-id is parsed. If that constant is not a number, TryParse leaves 0
        // rather than -1.
        if (threadValue is MiOutput.MiConst)
            int.TryParse(threadValue.AsString(), out stoppedThread);

        CurrentThreadId = stoppedThread;

        ItemEventArgs stopEvent = new ItemEventArgs
        {
            Notification = notification,
            Reason = summaryReason,
            ThreadId = stoppedThread,
            Description = description,
            RawReason = reason,
            Function = notification.Results?.GetString("frame.func")
        };
        RecordStop(stopEvent);
    }

    public string StopFunction
    {
        get { return stopFunction; }
        private set { stopFunction = value; }
    }

    public bool HasStopEvent
    {
        get { return state.HasStopEvent; }
    }

    /// <summary>
    /// Runs the stop handlers and then decides what happens next. BeginStopAnalysis moves the state
    /// to AnalyzingStopEvent, so any resume a handler asks for is stored rather than sent.
    /// TakeStopEvent then either defers everything while holds are open, resumes with the stored
    /// command, or delivers the stop.
    /// </summary>
    private void RecordStop(ItemEventArgs stop)
    {
        StopFunction = stop != null ? stop.Function : null;
        state.BeginStopAnalysis(stop);
        StopContext context = new StopContext(stop.Reason, stop.Notification, RegisterRef.FromId(stop.ThreadId), sessionProvider, stop.Extra);
        // "bkptno" becomes the context's Number; it is -1 when absent or when the stop has no
        // results.
        int? number = stop.Notification?.Results?.GetInt("bkptno", -1);
        context.Number = number.GetValueOrDefault(-1);
        OnTargetStopped(stop, context);

        ExecutionState.ResumeAction action = state.TakeStopEvent();
        if (action == null)
            return;

        if (action.Command != null)
        {
            // ExecuteRaw waits for reply lines that arrive through LineReceived, which can be this
            // method's caller. The resume therefore runs on its own thread.
            new Thread(() =>
            {
                string error;
                ExecuteCommandQuiet(action.Command, action.Async, out error);
            }).Start();
            return;
        }

        DispatchStop(action.Stop, false);
    }

    public bool EntryPointReached
    {
        get { return entryPointReached; }
        private set { entryPointReached = value; }
    }

    /// <summary>
    /// Delivers a stop that the state machine has released. A null stop becomes a generic stop on
    /// thread 1.
    /// </summary>
    private void DispatchStop(ItemEventArgs stop, bool force = false)
    {
        if (stop == null)
            stop = new ItemEventArgs { ThreadId = 1 };

        if (stop.Reason == GDBController.KnownStopReason.EntryPoint)
            EntryPointReached = true;

        MappedThreadId = null;
        bool neverResumed;
        state.TryPeekPending(out neverResumed);
        // A stop seen before any resume was ever attempted is dropped, unless the caller forces
        // it, as ReportStopOrDefault does.
        if (!neverResumed | force)
        {
            // A stop record without results carries no thread. The current thread is then queried
            // on another thread, since that query needs replies from the line reader.
            if (stop.Notification != null && stop.Notification.Results == null)
            {
                new Thread(() => DeliverStopWithThreadInfo(stop)).Start();
                return;
            }

            // With a thread mapper, virtual thread events go out first, and the stop is mapped and
            // delivered on a separate thread.
            if (ThreadMapper != null)
            {
                TraceDebug("Sending virtual thread events...");
                ThreadMapper?.SendThreadEvents();
                new Thread(() => DeliverMappedStop(stop)).Start();
                return;
            }

            // The exchange lets exactly one stop consume a pending hidden step. An exception
            // thrown while setting the event, for example by a disposed event, is ignored.
            ManualResetEvent hiddenStep = Interlocked.Exchange(ref hiddenStepEvent, null);
            if (hiddenStep != null)
            {
                try
                {
                    hiddenStep.Set();
                }
                catch
                {
                }
            }
            else
            {
                stopPending = false;
                DeliverStop(stop);
            }
        }
    }

    /// <summary>
    /// The filters are copied under the lock, so a filter can add or remove filters from inside
    /// Accepts. The first filter that accepts the stop consumes it, and neither event is raised.
    /// Otherwise StopReceived runs before StopObserved.
    /// </summary>
    private void DeliverStop(ItemEventArgs stop)
    {
        IRequestFilter[] filters;
        lock (stopFilters)
            filters = stopFilters.ToArray();

        foreach (IRequestFilter filter in filters)
        {
            if (filter.Accepts(stop))
                return;
        }

        StopReceived?.Invoke(this, stop);
        StopObserved?.Invoke(this, stop);
    }

    public void AddStopFilter(IRequestFilter filter)
    {
        lock (stopFilters)
            stopFilters.Add(filter);
    }

    public void RemoveStopFilter(IRequestFilter filter)
    {
        lock (stopFilters)
            stopFilters.Remove(filter);
    }

    public bool UsePlaceholderThread
    {
        get { return usePlaceholderThread; }
        set { usePlaceholderThread = value; }
    }

    /// <summary>
    /// Keeps the debugger's raw thread id, then replaces the stop's id with the placeholder or with
    /// the mapped id. Mapping may announce the thread through ThreadCreated.
    /// </summary>
    private void DeliverMappedStop(ItemEventArgs stop)
    {
        IThreadMapper mapper = ThreadMapper;
        lastRawThreadId = stop.ThreadId;
        if (mapper != null)
        {
            if (UsePlaceholderThread)
                stop.ThreadId = PlaceholderThreadId;
            else
                stop.ThreadId = MapAndRegisterThread(stop.ThreadId);
        }

        ManualResetEvent hiddenStep = Interlocked.Exchange(ref hiddenStepEvent, null);
        if (hiddenStep != null)
        {
            hiddenStep.Set();
            return;
        }

        stopPending = false;
        DeliverStop(stop);
    }

    /// <summary>
    /// Maps the raw thread of the last mapped stop again, and it can raise ThreadCreated as a side
    /// effect.
    /// </summary>
    public int GetCurrentMappedThread()
    {
        return MapAndRegisterThread(lastRawThreadId);
    }

    /// <summary>
    /// Without a mapper this returns 1. A mapped id seen for the first time is stored and announced
    /// once, with group "i1".
    /// </summary>
    private int MapAndRegisterThread(int rawThreadId)
    {
        IThreadMapper mapper = ThreadMapper;
        if (mapper == null)
            return 1;

        int mappedId = mapper.Map(rawThreadId);
        MappedThreadId = mappedId;
        lock (knownThreads)
        {
            if (!knownThreads.ContainsKey(mappedId))
            {
                knownThreads[mappedId] = true;
                ThreadCreated?.Invoke(this, mappedId, "i1");
            }
        }
        return mappedId;
    }

    /// <summary>
    /// Maps without registering the thread or raising events. Without a mapper, the id is returned
    /// unchanged.
    /// </summary>
    public int MapThread(RegisterRef thread)
    {
        IThreadMapper mapper = ThreadMapper;
        if (mapper != null)
            return mapper.Map(thread.Id);
        return thread.Id;
    }

    /// <summary>
    /// Replaces the known set with threadIds. The difference is computed before the replacement and
    /// the events are raised outside the lock. For example, known {1, 2} and new [2, 3] raise a
    /// create for 3 and an exit for 1.
    /// </summary>
    protected void UpdateThreadFlags(int[] threadIds)
    {
        int[] added, removed;
        lock (knownThreads)
        {
            added = threadIds.Except(knownThreads.Keys).ToArray();
            removed = knownThreads.Keys.Except(threadIds).ToArray();
            knownThreads.Clear();
            foreach (int id in threadIds)
                knownThreads[id] = false;
        }

        foreach (int id in added)
            ThreadCreated?.Invoke(this, id, "i1");

        foreach (int id in removed)
            ThreadExited?.Invoke(this, id, "i1");
    }

    protected bool IsWaitingForResume
    {
        get { return hiddenStepEvent != null; }
    }

    /// <summary>
    /// Reads current-thread-id from -thread-info, or from -thread-list-ids when thread-info is
    /// unsupported. A missing field gives -1, and a failed query keeps the stop's own id.
    /// </summary>
    private void DeliverStopWithThreadInfo(ItemEventArgs stop)
    {
        MiResponse info = ExecuteDoneCommand(Settings.Features.ThreadInfoSupported ? "-thread-info" : "-thread-list-ids");
        if (info != null && info.Results != null)
            stop.ThreadId = info.Results.GetInt("current-thread-id", -1);

        ManualResetEvent hiddenStep = Interlocked.Exchange(ref hiddenStepEvent, null);
        if (hiddenStep != null)
        {
            hiddenStep.Set();
            return;
        }

        stopPending = false;
        DeliverStop(stop);
    }

    protected bool IsStopPending
    {
        get { return stopPending; }
    }

    /// <summary>
    /// Raises StopPreparing, StopPrepared (where ResumeGate grants waiting holds) and
    /// StopFinalizing, in that order, then copies the context's reason and extra data back onto the
    /// stop. A description is copied only when a handler set one.
    /// </summary>
    protected virtual void OnTargetStopped(ItemEventArgs stop, StopContext context)
    {
        sessionProvider.Stop = stop;
        StopPreparing?.Invoke(this, context);
        StopPrepared?.Invoke(this, context);
        StopFinalizing?.Invoke(this, context);
        stop.Reason = context.Reason;
        stop.Extra = context.Extra;
        if (context.Description != null)
            stop.Description = context.Description;
    }

    /// <summary>
    /// Runs when a HeldSession is disposed. EndHold returns null unless this was the last hold and
    /// nothing defers the result. A stored resume runs on the disposing thread. If
    /// InterruptCondition holds, the target is continued and at once broken into. Otherwise the
    /// stored stop is delivered.
    /// </summary>
    private void ReleaseHold(CompletionHandle handle)
    {
        ExecutionState.ResumeAction action = state.EndHold(Settings.TemporaryBreakConsolidationTimeout);
        if (action == null)
            return;

        string error;
        if (action.Command != null)
        {
            ExecuteCommandQuiet(action.Command, action.Async, out error);
            return;
        }

        if (InterruptCondition?.Invoke() ?? false)
        {
            TryContinue(out error);
            RequestBreakIn();
            return;
        }

        DispatchStop(action.Stop, false);
    }

    public void IgnoreNextCommand()
    {
        Interlocked.Increment(ref ignoredCommandCount);
    }

    /// <summary>
    /// Only one hidden step can be in progress; a second call throws. The returned event is set by
    /// the next stop instead of that stop being delivered, and CancelHiddenStep drops the request.
    /// </summary>
    public ManualResetEvent BeginHiddenStep()
    {
        TraceDebug("Performing hidden step...");
        ManualResetEvent stepEvent = new ManualResetEvent(false);
        if (Interlocked.CompareExchange(ref hiddenStepEvent, stepEvent, null) != null)
            throw new Exception("Hidden step already initiated");
        return stepEvent;
    }

    public void CancelHiddenStep()
    {
        hiddenStepEvent = null;
    }

    public event CommandFilterHandler CommandFiltering;

    public bool ExecuteCommandQuiet(string command, bool isAsync, out string error)
    {
        CommandResult result;
        return TryExecuteCommand(command, isAsync, out error, out result);
    }

    /// <summary>
    /// Runs an execution command. CommandFiltering may first rewrite both the command and the async
    /// flag. A queued ignore consumes the command and reports a forced stop. CommandSending
    /// handlers may add pending actions. When they do, the actions and the resume run on a new
    /// thread, and this call returns true with a null result before anything is sent.
    /// </summary>
    public bool TryExecuteCommand(string command, bool isAsync, out string error, out CommandResult result)
    {
        CommandFiltering?.Invoke(this, ref command, ref isAsync);

        bool ignore = false;
        lock (ignoreLock)
        {
            if (ignoredCommandCount != 0)
            {
                ignore = true;
                Interlocked.Decrement(ref ignoredCommandCount);
            }
        }

        if (ignore)
        {
            ReportStopOrDefault(null);
            error = null;
            result = null;
            return true;
        }

        ExecutionState2 executionState = new ExecutionState2 { Async = isAsync };
        OnStateCleared(executionState);
        if (executionState.PendingActions.Count > 0 && !executionState.Cancel)
        {
            new Thread(() =>
            {
                try
                {
                    // The actions run inside a thread hold, so any hold they request on this
                    // thread is a TemporaryHold instead of a wait for a stop.
                    using (resumeGate.EnterThreadHold())
                    {
                        foreach (Action action in executionState.PendingActions)
                            action();
                    }
                }
                catch (Exception ex)
                {
                    // A failing action cancels the resume. SendResumeCommand then reports a stop
                    // instead of sending.
                    LogError(ex.Message);
                    executionState.Cancel = true;
                }

                string sendError;
                CommandResult sendResult;
                SendResumeCommand(command, isAsync, out sendError, out sendResult, executionState.Cancel);
            }).Start();

            error = null;
            result = null;
            return true;
        }

        return SendResumeCommand(command, isAsync, out error, out result, executionState.Cancel);
    }

    /// <summary>
    /// A resume counts as successful only when the reply starts with "^running", "^done" or
    /// "^connected". The synthetic "^running" that ExecuteRaw returns for a held resume also
    /// passes. On failure, the state returns to Stopped and a forced stop is reported, so waiters
    /// see the session stopped.
    /// </summary>
    private bool SendResumeCommand(string command, bool isAsync, out string error, out CommandResult result, bool cancelled)
    {
        result = null;
        error = null;
        bool succeeded;
        if (!cancelled)
        {
            result = ExecuteRaw(command, isAsync ? CommandMode.AsyncExecution : CommandMode.Execution, null);
            if (result?.ResultLine == null)
                succeeded = false;
            else
                succeeded = result.ResultLine.StartsWith("^running") || result.ResultLine.StartsWith("^done") || result.ResultLine.StartsWith("^connected");
        }
        else
            succeeded = false;

        if (!succeeded)
        {
            error = result?.ResultLine ?? "Failed to resume session";
            state.ResetToStopped();
            ReportStopOrDefault(null);
        }
        return succeeded;
    }

    /// <summary>
    /// Gives CommandSending handlers a chance to queue actions or cancel before a resume. It all
    /// runs inside a thread hold. A thread mapper whose Refresh fails cancels the resume. Handlers
    /// are skipped entirely during a hidden step.
    /// </summary>
    protected virtual void OnStateCleared(ExecutionState2 executionState)
    {
        using (resumeGate.EnterThreadHold())
        {
            if (ThreadMapper != null && !ThreadMapper.Refresh())
                executionState.Cancel = true;

            if (CommandSending != null && hiddenStepEvent == null)
            {
                foreach (Delegate handler in CommandSending?.GetInvocationList() ?? new Delegate[0])
                {
                    try
                    {
                        handler.DynamicInvoke(this, executionState);
                    }
                    catch (Exception ex)
                    {
                        // DynamicInvoke wraps handler exceptions. They are wrapped again with the
                        // handler's type and method and thrown to the caller of TryExecuteCommand.
                        throw new TargetInvocationException(string.Format("Exception while invoking {0}.{1}", handler.Method.DeclaringType, handler.Method), ex);
                    }
                }
            }
        }
    }

    protected MiResponse ParseResult(CommandResult result, bool parseResults = true, bool strict = false)
    {
        if (result == null)
            return null;
        return ParseRecord(result.ResultLine, parseResults, strict);
    }

    /// <summary>
    /// Parses strictly unless the debugger is LLDB; the strict argument forces strict parsing for
    /// LLDB too. A line that fails to parse is logged as malformed and gives null.
    /// </summary>
    protected MiResponse ParseRecord(string line, bool parseResults = true, bool strict = false)
    {
        if (line == null)
            return null;

        MiResponse response = Parser.Parse(line, parseResults, !version.IsLldb | strict);
        if (response == null)
            WriteLog(line, true, GdbStreamKind.Malformed, null, DateTime.Now);
        return response;
    }

    /// <summary>
    /// Returns the response only for a "done" record with results. For an error record, error
    /// receives its msg, and error is "" in every other case, never null.
    /// </summary>
    protected MiResponse GetDoneResult(CommandResult result, out string error, bool strict = false)
    {
        error = "";
        if (result == null)
            return null;

        MiResponse response = ParseRecord(result.ResultLine, true, strict);
        if (response == null || response.RecordClass != "done" || response.Results == null)
        {
            if (response != null && response.RecordClass == "error" && response.Results != null)
                error = response.Results.GetString("msg");
            if (error == null)
                error = "";
            return null;
        }
        return response;
    }

    /// <summary>
    /// Same acceptance rule as GetDoneResult, without error text.
    /// </summary>
    protected MiResponse ExecuteDoneCommand(string command, CommandOptions2 options = default(CommandOptions2))
    {
        CommandResult result = ExecuteMi(command, options);
        MiResponse response = ParseResult(result, true, false);
        if (response == null || response.RecordClass != "done" || response.Results == null)
            return null;
        return response;
    }

    /// <summary>
    /// Parses with parseResults false and checks only the record class, so a bare "^done" passes
    /// here but not in ExecuteDoneCommand.
    /// </summary>
    protected MiResponse ExecuteCommandOrNull(string command)
    {
        CommandResult result = ExecuteMi(command);
        MiResponse response = ParseResult(result, false, false);
        if ((response != null ? response.RecordClass : null) != "done")
            return null;
        return response;
    }

    protected MiResponse ExecuteWithError(string command, out string error)
    {
        MiResponse response = ParseResult(ExecuteMi(command), true, false);
        if (response == null || response.RecordClass != "done" || response.Results == null)
        {
            error = "";
            if (response != null && response.RecordClass == "error" && response.Results != null)
                error = response.Results.GetString("msg");
            if (error == null)
                error = "";
            return null;
        }
        error = "";
        return response;
    }

    public bool CanAcceptCommands
    {
        // IsBusy is true in every state except Running and Resuming. A stopped target therefore
        // accepts commands, and a running one does so only when the settings allow commands while
        // running or async mode is on.
        get { return state.IsBusy || Settings.CanAcceptCommandsWhileRunning || Settings.EnableAsyncExecutionMode; }
    }

    public event ItemSelectedHandler StopReceived;
    public event ItemSelectedHandler StopObserved;
    public event BreakpointChangeHandler StopPreparing;
    public event BreakpointChangeHandler StopPrepared;
    public event BreakpointChangeHandler StopFinalizing;
    public event ProgressCallback ThreadCreated;
    public event ProgressCallback ThreadExited;
    public event SessionEndedHandler SessionEnded;
    public event CommandSendingHandler CommandSending;
    public event EventHandler<DebuggerStopEventArgs> WaitRequested;
    public event EventHandler<DebuggerStopEventArgs> WaitUnhandled;
    public event SessionEventHandler CommandSent;
    public event RecordUpdatedHandler RawLineReceived;
    public event RecordUpdatedHandler LogWritten;

    protected virtual void WriteLog(string text, bool incoming, GdbStreamKind kind, object context, DateTime time)
    {
        // Incoming entries go to the Primary target and outgoing ones to Secondary.
        // RawLineReceived, by contrast, reports incoming raw lines as Secondary.
        LogWritten?.Invoke(this, incoming ? GdbEventTarget.Primary : GdbEventTarget.Secondary, kind, text, context, time);
    }

    protected void WriteLogEntry(GdbStreamKind kind, string text)
    {
        WriteLog(text, true, kind, null, DateTime.MinValue);
    }

    /// <summary>
    /// Always dispatches with force, so the stop is delivered even before any resume. With no stop
    /// given, a stop on the current thread is built, with BreakInCompleted when a break-in is
    /// pending and Other otherwise.
    /// </summary>
    public void ReportStopOrDefault(ItemEventArgs stop = null)
    {
        ItemEventArgs actualStop = stop;
        if (stop == null)
            actualStop = ItemEventArgs.Create(CurrentThreadId, breakInRequested ? GDBController.KnownStopReason.BreakInCompleted : GDBController.KnownStopReason.Other);

        DispatchStop(actualStop, true);
        breakInRequested = false;
    }

    /// <summary>
    /// Goes straight to DeliverStop, so filters still apply. It skips the state machine and does
    /// not set EntryPointReached. During a hidden step nothing is delivered, and the step's event
    /// is not set either.
    /// </summary>
    public void NotifyEntryPoint()
    {
        if (hiddenStepEvent == null)
            DeliverStop(ItemEventArgs.Create(CurrentThreadId, GDBController.KnownStopReason.EntryPoint));
        breakInRequested = false;
    }

    /// <summary>
    /// Replaces the stop that the state machine will deliver later; null is ignored.
    /// </summary>
    protected void SetStopEvent(ItemEventArgs stop)
    {
        state.SetStopEventInternal(stop);
    }

    public bool TryExecuteLocked(string command, bool force, bool skipLock = false)
    {
        // Writes the line directly, with no reply collector, so no reply is awaited and none is
        // matched to this call. Without force, it is refused while commands cannot be accepted.
        Func<bool> send = () =>
        {
            if (!CanAcceptCommands && !force)
                return false;

            WriteLog(command, false, GdbStreamKind.Internal, null, DateTime.Now);
            transport.SendLine(command);
            return true;
        };

        // SendKeepAlive skips the lock, so a keep-alive is not blocked while ExecuteRaw holds
        // executionLock waiting for a reply.
        if (skipLock)
            return send();

        lock (executionLock)
            return send();
    }

    /// <summary>
    /// With a mapper, an explicit thread is selected in the mapper only, and a mapped thread
    /// already selected returns a synthetic "^done"; mapper exceptions become a synthetic error
    /// reply. Other cases send -thread-select, and the selection is recorded only on success. A
    /// thread-less value returns null.
    /// </summary>
    internal CommandResult SwitchThread(DebugThread thread)
    {
        if (ThreadMapper != null)
        {
            try
            {
                if (thread.IsExplicit)
                {
                    ThreadMapper.SelectThread(thread.ThreadId);
                    return new CommandResult { ResultLine = "^done" };
                }

                ThreadMapper.Refresh();
                lock (selection)
                {
                    if (selection.CurrentThread == thread.ThreadId)
                        return new CommandResult { ResultLine = "^done" };
                }
            }
            catch (Exception ex)
            {
                return new CommandResult { ResultLine = "^error,msg=\"" + ex.Message + "\"" };
            }
        }

        if (!thread.HasThread)
            return null;

        lock (selection)
        {
            CommandResult result = ExecuteMi("-thread-select " + thread.ToString());
            if (result != null && result.Succeeded)
                selection.CurrentThread = thread.ThreadId;
            return result;
        }
    }

    /// <summary>
    /// Makes the frame of the thread the one GDB evaluates in (the user's selection), as the frame
    /// sensitive commands do before they run.
    /// </summary>
    internal CommandResult SelectFrame(DebugThread thread, int frame)
    {
        // The selection lock is re-entrant, so SwitchThread's own lock nests inside it. The frame
        // is sent even when it is already selected.
        lock (selection)
        {
            CommandResult result = SwitchThread(thread);
            if (result == null || !result.Succeeded)
                return result;
            result = ExecuteMi("-stack-select-frame " + frame.ToString());
            if (result != null && result.Succeeded)
                selection.CurrentFrame = frame;
            return result;
        }
    }

    /// <summary>
    /// Like ExecuteFrameSensitive, but the error text is discarded.
    /// </summary>
    internal MiResponse ExecuteFrameCommand(string command, DebugThread thread, int frame, bool captureOutput = false, bool strict = false, CommandOptions2 options = default(CommandOptions2))
    {
        string error;
        return ExecuteFrameSensitive(command, thread, frame, out error, captureOutput, strict, options);
    }

    public event Action<string> ConsoleOutput;

    /// <summary>
    /// Goes only to ConsoleOutput handlers, never to the session log.
    /// </summary>
    protected void TraceDebug(string text)
    {
        ConsoleOutput?.Invoke(text);
    }

    /// <summary>
    /// Runs a command in a given thread and frame. When frame options are supported and no mapper
    /// is active, or the thread is the placeholder, the options are added to the command itself.
    /// Otherwise, under the selection lock, the thread and then the frame are selected as needed
    /// before the command runs. A refused option-style command falls through to the selection path.
    /// </summary>
    internal MiResponse ExecuteFrameSensitive(string command, DebugThread thread, int frame, out string error, bool captureOutput = false, bool strict = false, CommandOptions2 options = default(CommandOptions2))
    {
        TraceDebug(string.Format("ExecuteFrameSensitiveCommand({0}, {1}, {2})", command, thread, frame));
        // A frame without a real or placeholder thread cannot be addressed, so it is dropped.
        if (frame != -1 && !thread.HasThread && !thread.IsPlaceholder)
            frame = -1;

        if (Settings.Features.UseFrameParameter)
        {
            if (ThreadMapper == null || thread.IsPlaceholder)
            {
                // Options go after the first word. For example, "-var-create - * x" with thread 2
                // and frame 0 becomes "-var-create --frame 0 --thread 2 - * x".
                int space = command.IndexOf(' ');
                string head = command;
                string tail = "";
                if (space != -1)
                {
                    head = command.Substring(0, space);
                    tail = command.Substring(space);
                }

                if (frame != -1)
                    head = head + " --frame " + frame.ToString();

                string headWithoutThread = head;
                if (thread.HasThread)
                    head = head + " --thread " + thread.ThreadId.ToString();
                else if (frame != -1)
                    head = head + " --thread " + lastRawThreadId.ToString();

                object context = captureOutput ? MarkerObject : null;
                CommandResult result = ExecuteRaw(head + tail, CommandMode.Standard, context, options);
                // If the thread is rejected, the command is retried once without --thread but with
                // --frame kept.
                if (result != null && result.ResultLine != null && result.ResultLine.StartsWith("^error") && result.ResultLine.Contains("Invalid thread id"))
                {
                    head = headWithoutThread;
                    result = ExecuteRaw(head + tail, CommandMode.Standard, context, options);
                }

                if (result != null)
                    return GetDoneResult(result, out error, strict);
            }
        }

        lock (selection)
        {
            bool threadSwitched = false;
            if (NeedsThreadSwitch(thread))
            {
                CommandResult switchResult = SwitchThread(thread);
                bool singleThreaded = false;
                // A debugger that does not know thread 0 switches the whole session to
                // single-threaded mode, and from then on thread switches are skipped.
                if (switchResult != null && thread.ThreadId == 0 && switchResult.ResultLine.Contains("Thread ID 0 not known"))
                {
                    Settings.ForceSingleThreadedMode = true;
                    singleThreaded = true;
                }

                if ((switchResult == null || !switchResult.Succeeded) && !singleThreaded)
                {
                    error = "";
                    return null;
                }
                threadSwitched = true;
            }

            // A thread switch forces the frame to be selected again, even when its number equals
            // the recorded one.
            if (frame != -1 && (frame != selection.CurrentFrame || threadSwitched))
            {
                if (ExecuteMi("-stack-select-frame " + frame.ToString())?.Succeeded != true)
                {
                    error = "";
                    return null;
                }
                selection.CurrentFrame = frame;
            }

            CommandResult response;
            if (captureOutput)
                response = ExecuteMiCapturingOutput(command, options);
            else
                response = ExecuteMi(command, options);

            return GetDoneResult(response, out error, false);
        }
    }

    /// <summary>
    /// With a mapper, every real thread goes through SwitchThread, which decides itself. Without
    /// one, a switch is needed only when the thread differs from the selected one and
    /// single-threaded mode is off.
    /// </summary>
    private bool NeedsThreadSwitch(DebugThread thread)
    {
        if (!thread.HasThread)
            return false;

        if (ThreadMapper != null)
            return true;

        return thread.ThreadId != selection.CurrentThread && !Settings.ForceSingleThreadedMode;
    }

    /// <summary>
    /// Sends one command and waits for its reply. Under executionLock it checks readiness, refuses
    /// nested commands, and for execution modes passes through TryBeginResume. It then installs the
    /// reply collector, sends the line and waits in 100 ms slices. It returns null when refused,
    /// when sending fails, when the session terminates and when waiting is abandoned.
    /// </summary>
    private CommandResult ExecuteRaw(string command, CommandMode mode, object context, CommandOptions2 options = default(CommandOptions2))
    {
        options.Prepare();
        TraceDebug(string.Format("ExecuteRawCommand({0}, {1})", command, mode));
        try
        {
            Interlocked.Increment(ref RawCommandCount);
            if (terminating || command == null || gdbExited || transport == null)
            {
                TraceDebug(string.Format("Aborting commands: ({0}/{1})", terminating, gdbExited));
                return null;
            }

            // Target-selection commands trigger OnReset before they are sent.
            if (command.StartsWith("target ") || command.StartsWith("-target-select "))
                OnReset();

            DateTime start = DateTime.Now;
            lock (executionLock)
            {
                if (!CanAcceptCommands)
                {
                    TraceDebug("Cannot accept command: target is not ready (" + state.StateName + ")");
                    return null;
                }

                if (commandRunning)
                {
                    TraceDebug("Cannot accept command: another command is already running");
                    OnCommandBusy();
                    return null;
                }

                bool isExecution = mode == CommandMode.Execution || mode == CommandMode.AsyncExecution;
                hardwareBreakpointFailure = false;
                if (isExecution)
                {
                    // For example, after QueueSignal("SIGUSR1"), "-exec-continue" is sent as
                    // "signal SIGUSR1". The exchange consumes the signal, so it is used only once.
                    if (pendingSignal != null && command == ContinueCommand)
                        command = "signal " + Interlocked.Exchange(ref pendingSignal, null);

                    bool started;
                    ExecutionState.ResumeMode resumeMode;
                    state.TryBeginResume(command, mode == CommandMode.AsyncExecution, out started, out resumeMode);
                    // A resume refused by an open hold or by stop analysis is stored as pending.
                    // The caller gets a synthetic "^running" and nothing is sent.
                    if (!started)
                        return new CommandResult { ResultLine = "^running" };

                    // When breakpoint notifications are unreliable, module events are suppressed
                    // while a switch to async resuming is in effect, and restored on the switch
                    // back to sync.
                    if (Settings.IgnoreModuleEventsWhileStepping && !Settings.Features.ReliableBreakpointNotifications)
                    {
                        if (resumeMode == ExecutionState.ResumeMode.AsyncRequested)
                            SuppressModuleEvents = true;
                        else if (resumeMode == ExecutionState.ResumeMode.SyncRequested)
                            SuppressModuleEvents = false;
                    }
                }

                WriteLog(command, false, GdbStreamKind.Log, context, DateTime.Now);

                lock (commandLock)
                {
                    if (gdbExited)
                    {
                        TraceDebug("Cannot accept command: gdb exited");
                        return null;
                    }

                    SingleResponseCollector collector = currentCommand as SingleResponseCollector;
                    if (collector != null)
                        collector.Restart(context, version.IsLldb);
                    else
                        currentCommand = new SingleResponseCollector(context, version.IsLldb, transport);
                }

                try
                {
                    if (transport != null)
                        transport.SendLine(command);
                }
                catch
                {
                    TraceDebug("Cannot send gdb line");
                    return null;
                }

                int interval = 100;
                bool promptReported = false;
                bool completed = false;
                try
                {
                    commandRunning = true;
                    do
                    {
                        // options.Wait decides both the slice wait and whether an interrupt is
                        // due.
                        CommandOptions2.WaitResult waitResult = options.Wait(currentCommand.Completion, interval);
                        if (waitResult == CommandOptions2.WaitResult.Completed)
                        {
                            completed = true;
                            break;
                        }

                        if (waitResult == CommandOptions2.WaitResult.InterruptRequested || waitResult == CommandOptions2.WaitResult.Expired)
                        {
                            transport.Interrupt();
                            // After one interrupt the options are reset to their defaults, so the
                            // same request does not interrupt again on later slices.
                            options = default(CommandOptions2);
                        }

                        if (terminating)
                        {
                            TraceDebug("Cannot accept command: session ended");
                            return null;
                        }

                        if (mode == CommandMode.Data)
                        {
                            // In Data mode, the first reply line that is exactly ">" raises
                            // CommandSent once, so a handler can respond while the command is
                            // still open. The command may have completed during that handler.
                            string[] lines = currentCommand.Lines;
                            string prompt;
                            if (lines == null)
                                prompt = null;
                            else
                                prompt = lines.FirstOrDefault(l => l == ">");

                            if (prompt != null && !promptReported)
                            {
                                promptReported = true;
                                CommandSent?.Invoke(this, command, currentCommand);
                                if (currentCommand.Completion.WaitOne(0))
                                {
                                    completed = true;
                                    break;
                                }
                            }
                        }
                    } while (WaitWithTimeout(command, false, currentCommand.Completion, DateTime.Now - start));

                    if (!completed)
                    {
                        TraceDebug("GDB command timed out");
                        return null;
                    }
                }
                finally
                {
                    commandRunning = false;
                }

                lock (commandLock)
                {
                    CommandResult result = (currentCommand as SingleResponseCollector).TakeResult();
                    if (result == null)
                        TraceDebug("GDB command: no result");
                    else
                        TraceDebug("GDB command result:" + result.ResultLine);
                    return result;
                }
            }
        }
        finally
        {
            Interlocked.Decrement(ref RawCommandCount);
        }
    }

    /// <summary>
    /// Empty here. It is called before every target-selection command.
    /// </summary>
    protected internal virtual void OnReset()
    {
    }

    private void OnCommandBusy()
    {
    }

    /// <summary>
    /// Sends several MI commands back to back, each with its own consecutive token, and then waits
    /// for all their replies together. Execution commands and non-MI commands throw before anything
    /// is sent. For example, with nextToken at 1000, ["-a", "-b"] sends "1000-a" and "1001-b" and
    /// leaves nextToken at 1002. An empty array returns an empty result without locking.
    /// </summary>
    public CommandResult[] ExecuteParallel(string[] commands)
    {
        if (commands.Length == 0)
            return new CommandResult[0];

        DateTime start = DateTime.Now;
        foreach (string command in commands)
        {
            if (!command.StartsWith("-") || command.StartsWith("-exec"))
                throw new ArgumentException("Cannot execute " + command + " in parallel mode");
        }

        lock (executionLock)
        {
            if (!CanAcceptCommands)
                return null;

            if (commandRunning)
            {
                OnCommandBusy();
                return null;
            }

            try
            {
                commandRunning = true;
                lock (commandLock)
                {
                    if (gdbExited)
                    {
                        TraceDebug("Cannot accept command: gdb exited");
                        return null;
                    }
                    currentCommand = new IndexedResponseCollector(nextToken, (uint)commands.Length);
                }

                foreach (string command in commands)
                {
                    string line = (nextToken++).ToString() + command;
                    WriteLog(line, false, GdbStreamKind.Log, null, DateTime.Now);
                    transport.SendLine(line);
                }

                int interval = 100;
                // Unlike ExecuteRaw, this loop does not check for termination; it ends on
                // completion or when WaitWithTimeout says to stop.
                while (!currentCommand.Completion.WaitOne(interval, false))
                {
                    if (!WaitWithTimeout(null, false, currentCommand.Completion, DateTime.Now - start))
                        return null;
                }

                lock (commandLock)
                {
                    CommandResult[] results = (currentCommand as IndexedResponseCollector).TakeResults();
                    // The collector is cleared afterward, so the next ExecuteRaw creates a fresh
                    // SingleResponseCollector.
                    currentCommand = null;
                    return results;
                }
            }
            finally
            {
                commandRunning = false;
            }
        }
    }

    /// <summary>
    /// Sends "-gdb-set &lt;name&gt; &lt;value&gt;". SetGdbVariable instead puts " = " between the
    /// two.
    /// </summary>
    public CommandResult SetGdbOption(string name, string value)
    {
        return ExecuteMi("-gdb-set " + name + " " + value);
    }

    public string GetGdbSetting(string name)
    {
        // Returns null when the command fails or the reply has no "value" field.
        return ExecuteDoneCommand("-gdb-show " + name)?.Results?.GetString("value");
    }

    public CommandResult ExecuteMi(string command, CommandOptions2 options = default(CommandOptions2))
    {
        return ExecuteRaw(command, CommandMode.Standard, null, options);
    }

    public CommandResult ExecuteMiCapturingOutput(string command, CommandOptions2 options = default(CommandOptions2))
    {
        // Passes MarkerObject as the context. OnSessionStarted and ExecuteFrameSensitive use this
        // form when they read a reply's ConsoleOutput.
        return ExecuteRaw(command, CommandMode.Standard, MarkerObject, options);
    }

    public bool SendKeepAlive(bool force)
    {
        return TryExecuteLocked(KeepAliveCommand, force, true);
    }

    /// <summary>
    /// Obtains a hold that keeps the target stopped. When the target is already stopped, one is
    /// granted at once. Otherwise the target is interrupted and the call waits until the next
    /// stop's handlers grant it: without limit for -1, checking WaitWithTimeout every 100 ms, or
    /// for the given milliseconds. If waiting is abandoned, Take marks the hold released and
    /// returns whatever was granted, possibly null.
    /// </summary>
    public CompletionHandle AcquireExecutionHold(int timeout)
    {
        ResumeGate.PendingHold pending = resumeGate.TryHold(interruptHandler, state, sessionProvider, transport, this);
        if (pending == null)
            return null;

        if (pending.Session != null)
            return pending.Session;

        if (timeout == -1)
        {
            DateTime start = DateTime.Now;
            while (!pending.Ready.WaitOne(100, false))
            {
                if (!WaitWithTimeout("(break-in request)", true, pending.Ready, DateTime.Now - start))
                    return pending.Take();
            }
        }
        else if (!pending.Ready.WaitOne(timeout, false))
            return pending.Take();

        return pending.Session;
    }

    public CommandResult SetGdbVariable(string name, string value)
    {
        return ExecuteMi("-gdb-set " + name + " = " + value);
    }

    public CommandResult SetGdbVariableInt(string name, int value)
    {
        return SetGdbVariable(name, value.ToString());
    }

    public CompletionHandle TryAcquireSession(bool asyncAllowed)
    {
        // In async mode, commands run without stopping the target, so a no-op NullSession is
        // returned and nothing is interrupted.
        if (asyncAllowed && Settings.EnableAsyncExecutionMode && !forceSynchronousHolds)
            return new NullSession();

        // A terminating session throws, while one whose debugger exited returns null.
        if (terminating)
            throw new OperationCanceledException();

        if (gdbExited)
            return null;

        return AcquireExecutionHold(-1);
    }

    /// <summary>
    /// While the returned scope is open, break-in heartbeats are sent with a true flag.
    /// </summary>
    public IDisposable BeginCommandScope()
    {
        return new ExecutionCounter(this);
    }

    /// <summary>
    /// Asks the target to stop. If the state is analyzing a stop or handling one with delay, the
    /// request is recorded, and a stored resume will give way to delivering that stop. A stopped
    /// target gets a forced stop report at once, unless InterruptCondition holds, in which case it
    /// is treated as running. A running target gets a heartbeat after WaitForSettle; false means no
    /// interrupt handler is set or the send failed.
    /// </summary>
    public bool RequestBreakIn()
    {
        ExecutionState.StopCheck check = state.GetNextAction();
        breakInRequested = true;
        if (check == ExecutionState.StopCheck.Stopped2)
        {
            if (InterruptCondition?.Invoke() ?? false)
                check = ExecutionState.StopCheck.Running2;
        }

        switch (check)
        {
            case ExecutionState.StopCheck.Deferred:
                return true;
            case ExecutionState.StopCheck.Stopped2:
                ReportStopOrDefault(null);
                return true;
            case ExecutionState.StopCheck.Running2:
            default:
                if (interruptHandler == null)
                    return false;
                WaitForSettle();
                return interruptHandler.SendHeartbeat(transport, commandScopeCount > 0);
        }
    }

    public bool SendInterrupt(bool immediate = false)
    {
        if (transport == null)
            return false;

        // Unless immediate, the interrupt waits for the target to settle into running.
        if (!immediate)
            WaitForSettle();

        return transport.Interrupt();
    }

    protected CommandResult ExecuteFormattedHeld(bool asyncAllowed, string format, params object[] args)
    {
        // Disposing the hold after the command may release the last hold, which can resume the
        // target or deliver a stored stop.
        using (CompletionHandle hold = TryAcquireSession(asyncAllowed))
        {
            if (hold == null)
                return null;

            return ExecuteMi(string.Format(format, args));
        }
    }

    /// <summary>
    /// Formatted mode behaves like Standard inside ExecuteRaw, apart from the trace text.
    /// </summary>
    public CommandResult ExecuteRawFormatted(CommandOptions2 options, string format, params object[] args)
    {
        return ExecuteRaw(string.Format(format, args), CommandMode.Formatted, null, options);
    }

    public CommandResult ExecuteCommandFormat(string format, params object[] args)
    {
        return ExecuteRaw(string.Format(format, args), CommandMode.Formatted, null);
    }

    public CommandResult ExecuteFormattedWithData(string format, params object[] args)
    {
        return ExecuteRaw(string.Format(format, args), CommandMode.Formatted, MarkerObject);
    }

    /// <summary>
    /// Data mode makes ExecuteRaw raise CommandSent on a "&gt;" line.
    /// </summary>
    public CommandResult ExecuteWithData(object context, string command)
    {
        return ExecuteRaw(command, CommandMode.Data, context);
    }

    /// <summary>
    /// Empty lines and lines starting with '#' are ignored. MI execution commands other than
    /// -exec-interrupt go through TryExecuteCommand, synchronously, and may return a null result.
    /// Other MI commands run directly, and anything else runs as a CLI command. The "{0}" format
    /// keeps braces in the text from being read as placeholders.
    /// </summary>
    public CommandResult ExecuteUserInput(string command)
    {
        if (string.IsNullOrEmpty(command) || command.StartsWith("#"))
            return null;

        if (command.Length > 0 && command[0] == '-')
        {
            if (command.StartsWith("-exec-") && !command.StartsWith("-exec-interrupt"))
            {
                string error;
                CommandResult result;
                TryExecuteCommand(command, false, out error, out result);
                return result;
            }
            return ExecuteMi(command);
        }
        return ExecuteCommandFormat("{0}", command);
    }

    /// <summary>
    /// Returns the result only when it succeeded and carries console output; otherwise null.
    /// </summary>
    public CommandResult ExecuteDoneFormatted(string format, params object[] args)
    {
        CommandResult result = ExecuteCommandFormat(format, args);
        if (result?.Succeeded != true)
            return null;

        if (result.ConsoleOutput == null)
            return null;

        return result;
    }

    public CommandResult ExecuteFormattedValue(string format, params object[] args)
    {
        CommandResult result = ExecuteFormattedWithData(format, args);
        if (result?.Succeeded != true)
            return null;

        if (result.ConsoleOutput == null)
            return null;

        return result;
    }

    /// <summary>
    /// Starts the keep-alive thread only once, and later calls return false. The interval is in
    /// milliseconds.
    /// </summary>
    protected bool StartKeepAlive(int interval)
    {
        if (keepAliveThread != null)
            return false;

        keepAliveThread = new Thread(KeepAliveLoop);
        keepAliveThread.Start(interval);
        return true;
    }

    private void KeepAliveLoop(object intervalObj)
    {
        // A keep-alive is sent, with force, on each tick after the first for as long as the target
        // stays running or resuming; a tick in any other state starts the count again. For
        // example, with a 1000 ms interval and a target running from the start, the first
        // keep-alive goes out at about 2 s. The loop ends only when the thread is aborted.
        int interval = (int)intervalObj;
        bool wasRunning = false;
        while (true)
        {
            Thread.Sleep(interval);
            if (!state.IsBusy)
            {
                if (wasRunning)
                    SendKeepAlive(true);
                wasRunning = true;
            }
            else
                wasRunning = false;
        }
    }

    /// <summary>
    /// WaitRequested handlers may handle the wait. If none does, WaitUnhandled is raised. The
    /// return value is true while no handler has set StopWaiting.
    /// </summary>
    protected virtual bool WaitWithTimeout(string command, bool isCritical, EventWaitHandle waitHandle, TimeSpan elapsed)
    {
        DebuggerStopEventArgs eventArgs = new DebuggerStopEventArgs(this, command, isCritical, waitHandle, elapsed);
        WaitRequested?.Invoke(this, eventArgs);
        if (!eventArgs.Handled)
            WaitUnhandled?.Invoke(this, eventArgs);
        return !eventArgs.StopWaiting;
    }

    public virtual void Dispose()
    {
        if (keepAliveThread != null)
        {
            keepAliveThread.Abort();
            keepAliveThread = null;
        }
        // Disposes the channel and sets the field to null, so later commands are refused.
        ActionDisposable.DisposeAndClear(ref transport);
    }

    public bool GdbExited
    {
        get { return gdbExited; }
    }

    /// <summary>
    /// One-way: nothing here clears it, and ExecuteRaw refuses every command after it.
    /// </summary>
    public void MarkTerminating()
    {
        terminating = true;
    }

    public bool IsRunning => state.IsRunningOrResuming;

    /// <summary>
    /// True while a break-in or a hold request was made during stop handling.
    /// </summary>
    public bool HasDeferredStop => state.IsStopHandlingPending;

    public bool IsResuming => state.IsResuming;

    /// <summary>
    /// With continueAfterRelease, a continue is queued before the hold is taken, so releasing the
    /// last hold resumes the target.
    /// </summary>
    protected CompletionHandle AcquireSessionHold(bool continueAfterRelease)
    {
        return sessionProvider.CreateHold(continueAfterRelease);
    }

    public bool IsTransportAttached => transport.IsAttached;

    public bool AsyncExecutionEnabled => Settings.EnableAsyncExecutionMode;
    public bool AsyncSupportsBreakpoints => Settings.AsyncModeSupportsBreakpoints;

    public bool NonStopEnabled => Settings.EnableNonStopMode;

    /// <summary>
    /// Applies target-async and then non-stop, updating each setting only after the debugger
    /// accepts it. If non-stop fails, the new async setting has already taken effect before the
    /// exception.
    /// </summary>
    public void SetAsyncMode(bool asyncGDBMode, bool asyncProcessMode, bool forceSynchronousMode)
    {
        if (!ExecuteMi("-gdb-set target-async " + (asyncGDBMode ? "on" : "off")).Succeeded)
            throw new Exception("Failed to change async mode");

        Settings.EnableAsyncExecutionMode = asyncGDBMode;
        if (!ExecuteMi("-gdb-set non-stop " + (asyncProcessMode ? "on" : "off")).Succeeded)
            throw new Exception("Failed to change async mode");

        Settings.EnableNonStopMode = asyncProcessMode;
        forceSynchronousHolds = forceSynchronousMode;
    }

    /// <summary>
    /// Waits up to 500 ms for "*running" and logs a warning if it does not come. It then makes sure
    /// at least BreakInDelayMs have passed since the last resume. For example, running 120 ms ago
    /// gives a 180 ms sleep with the default 300. A negative gap does not sleep.
    /// </summary>
    internal void WaitForSettle()
    {
        if (!runningEvent.WaitOne(500, false))
            WriteLog("Sending a break-in request to a session that is already stopped. This may cause strange GDB behavior.", true, GdbStreamKind.Warning, null, DateTime.MinValue);

        DateTime timeRunStarted = resumeTime;
        TimeSpan timeSinceRun = DateTime.Now - timeRunStarted;
        int msecSinceRun = (int)timeSinceRun.TotalMilliseconds;
        if (msecSinceRun >= 0 && msecSinceRun < BreakInDelayMs)
            Thread.Sleep(BreakInDelayMs - msecSinceRun);
    }

    public bool TryContinue(out string errorMessage)
    {
        string continueCommand = ContinueCommand;
        // In non-stop mode, "-a" continues all threads. The changed text also no longer matches
        // ContinueCommand, so a queued signal is not substituted.
        if (Settings.EnableNonStopMode)
            continueCommand += " -a";

        return ExecuteCommandQuiet(continueCommand, false, out errorMessage);
    }

    private void QueueContinue()
    {
        state.QueueContinue();
    }

    protected bool HasPendingResume()
    {
        return state.HasPendingResumeInternal();
    }

    /// <summary>
    /// For LLDB only, handles a stop with empty results: reason Other and thread -1.
    /// </summary>
    protected void ReportEmptyStop()
    {
        if (version.IsLldb)
            HandleStopped(new MiResponse { Results = new MiTuple() });
    }

    public void QueueSignal(string signal)
    {
        pendingSignal = signal;
    }

    public event EventHandler<ThreadElapsedArgs> ThreadElapsed;

    private bool SuppressModuleEvents
    {
        get { return suppressModuleEvents; }
        // Only a real change of value reaches the debugger, through UpdateSolibEventSettings.
        set
        {
            if (value == suppressModuleEvents)
                return;
            suppressModuleEvents = value;
            UpdateSolibEventSettings();
        }
    }

    public IPromptHandler PromptHandler
    {
        get { return promptHandler; }
        // Every assignment sends any needed solib setting changes, so the channel must already be
        // attached.
        set
        {
            promptHandler = value;
            UpdateSolibEventSettings();
        }
    }

    public GDBController.ModalPrompt PendingPrompt
    {
        get { return pendingPrompt; }
        private set { pendingPrompt = value; }
    }

    /// <summary>
    /// Sends text to gdb as it is, outside the command queue: the answer to a question that holds
    /// a command (PendingPrompt). A logged line shows in the session log like a command; an
    /// answered prompt is cleared.
    /// </summary>
    public void SendRawText(string text, bool log, bool answersPrompt)
    {
        // Unlike TryExecuteLocked, this ignores the session state and always takes effect.
        if (log)
            WriteLog(text, false, GdbStreamKind.Log, null, DateTime.Now);
        transport.SendLine(text);
        if (answersPrompt)
            PendingPrompt = null;
    }

    /// <summary>
    /// A line that the user typed for gdb while gdb waits for the answer to its own question
    /// (PendingPrompt) is that answer: it goes to gdb as it is, outside the command queue, and true
    /// is returned. Otherwise false: the line is a command to run.
    /// </summary>
    public bool ProcessLocalCommand(string command)
    {
        // A line typed while no question is pending is left for the caller to run as a command.
        if (PendingPrompt == null)
            return false;
        SendRawText(command, true, true);
        return true;
    }

    /// <summary>
    /// Answers a "(y or n)" question of gdb.
    /// </summary>
    public void SendYesNoDecision(bool yes)
    {
        SendRawText(yes ? "y" : "n", true, true);
    }

    public string LastLine
    {
        get { return lastLine; }
        private set { lastLine = value; }
    }

    private void UpdateSolibEventSettings()
    {
        // Stopping on library events is wanted when a prompt handler is set or breakpoint
        // notifications are unreliable, but never while module events are suppressed. Automatic
        // symbol loading is on only when no prompt handler is set.
        bool needsStopOnSolib = PromptHandler != null || !Settings.Features.ReliableBreakpointNotifications;

        if (suppressModuleEvents)
            needsStopOnSolib = false;

        if (needsStopOnSolib != stopOnSolibEvents)
        {
            // Written directly with token 001; no reply is awaited.
            transport.SendLine("001-gdb-set stop-on-solib-events " + (needsStopOnSolib ? "1" : "0"));
            stopOnSolibEvents = needsStopOnSolib;
        }

        bool setAutoLoad = promptHandler == null;
        if (setAutoLoad != autoSolibAdd)
        {
            transport.SendLine("001-gdb-set auto-solib-add " + (setAutoLoad ? "on" : "off"));
            autoSolibAdd = setAutoLoad;
        }
    }

    /// <summary>
    /// Runs on ExecutionState's dispatcher thread. Exceptions are logged as errors instead of
    /// ending that thread.
    /// </summary>
    private void OnStopReady(ExecutionState.ResumeAction action)
    {
        try
        {
            if (action.Command != null)
            {
                string error;
                ExecuteCommandQuiet(action.Command, action.Async, out error);
            }
            else
                DispatchStop(action.Stop, false);
        }
        catch (Exception ex)
        {
            WriteLog(ex.Message, false, GdbStreamKind.Error, null, DateTime.Now);
        }
    }

    public int ProcessId
    {
        get { return processId; }
        private set { processId = value; }
    }

    public static readonly object MarkerObject = new object();
    /// <summary>
    /// A static value shared by all sessions; WaitForSettle reads it as milliseconds.
    /// </summary>
    public static int BreakInDelayMs = 300;

    /// <summary>
    /// A reply collector. ProcessLine sees each incoming line and may change the text LineReceived
    /// routes on, Completion is signaled when the reply is complete, and Lines exposes what has
    /// been collected so far.
    /// </summary>
    private abstract class CommandState : ICommandSource
    {
        public object Context;
        public abstract void ProcessLine(string line, ref string processedLine);
        public abstract string[] Lines { get; }
        public abstract EventWaitHandle Completion { get; }
        public abstract void Finish();
        public abstract void Cancel();
        public abstract void Fail(string message);
    }

    /// <summary>
    /// Payload of BreakpointChanged. Number, BreakpointType and OriginalLocation come from the
    /// "bkpt" tuple of the notification kept in Record.
    /// </summary>
    public class TargetCommand : EventArgs
    {
        public BreakpointChangeKind ChangeKind;
        public int Number;
        public string BreakpointType;
        public string OriginalLocation;
        public MiResponse Record;
    }

    /// <summary>
    /// Holds the stop being handled, set by OnTargetStopped, and creates holds on it. Each hold
    /// raises the state's hold count until disposed.
    /// </summary>
    private class SessionProvider : InferiorContext
    {
        public ItemEventArgs Stop;
        public ResponseSession Owner;

        public CompletionHandle CreateHold(bool continueAfterRelease)
        {
            if (continueAfterRelease)
                Owner.QueueContinue();
            return new HeldSession(Owner, Stop);
        }

        public void ContinueSession()
        {
            Owner.QueueContinue();
        }

        /// <summary>
        /// A hold on the current stop. The hold count rises on construction and falls through
        /// ReleaseHold on Dispose, so each instance, clones included, needs its own single Dispose.
        /// </summary>
        private class HeldSession : CompletionHandle, IDisposable
        {
            private ResponseSession owner;
            private readonly ItemEventArgs stop;

            public HeldSession(ResponseSession owner, ItemEventArgs stop)
            {
                this.owner = owner;
                this.stop = stop;
                owner.state.AcquireHold();
            }

            public void Dispose()
            {
                owner.ReleaseHold(this);
                owner = null;
            }

            public CompletionHandle Clone()
            {
                return new HeldSession(owner, stop);
            }

            public void Continue()
            {
                owner.QueueContinue();
            }

            public ItemEventArgs GetStopEvent()
            {
                return stop;
            }
        }
    }

    /// <summary>
    /// ThreadId is 0 when the given id is null or not a number.
    /// </summary>
    public struct FrameArgs
    {
        public int ThreadId;
        public string Name;

        public FrameArgs(string name, string threadId)
        {
            int.TryParse(threadId, out ThreadId);
            Name = name;
        }
    }

    /// <summary>
    /// The stop/resume state machine, guarded by lock(this). The usual path is Stopped, then
    /// Resuming (TryBeginResume), Running ("*running"), AnalyzingStopEvent (BeginStopAnalysis), and
    /// then back to Stopped, or to PreparingToResume when a stored resume runs. Holds keep the
    /// target stopped: while any is open, stops are deferred (PerformingDelayedStopHandling) and
    /// resumes are stored.
    /// </summary>
    private class ExecutionState
    {
        private int holdCount;
        /// <summary>
        /// Set by the first resume attempt and never cleared. Until then, DispatchStop drops
        /// unforced stops.
        /// </summary>
        private bool resumeAttempted;
        private string pendingCommand;
        private bool pendingCommandAsync;
        private bool lastResumeAsync;
        private bool previousResumeAsync;
        /// <summary>
        /// While set, a stored resume is not run, and TakeNextAction delivers the stop instead.
        /// </summary>
        private bool breakInRequested;
        private bool holdRequested;
        private ItemEventArgs pendingStop;
        /// <summary>
        /// Counts stops analyzed while already Stopped, and is reset by each resume. When positive,
        /// it is copied onto the delivered stop.
        /// </summary>
        private int stopCount;
        private bool hasStopEvent;
        private int holdRequestCount;

        public bool HasStopEvent
        {
            get { return hasStopEvent; }
            private set { hasStopEvent = value; }
        }

        public string StateName
        {
            get { return state.ToString(); }
        }

        public bool IsResuming
        {
            get { return state == MainState.Resuming; }
        }

        /// <summary>
        /// True in every state except Running and Resuming, including PreparingToResume.
        /// </summary>
        public bool IsBusy
        {
            get { return state != MainState.Running && state != MainState.Resuming; }
        }

        /// <summary>
        /// Only true changes anything; false leaves the state as it is.
        /// </summary>
        public void SetRunning(bool running)
        {
            if (running)
            {
                state = MainState.Running;
                stopCount = 0;
            }
        }

        /// <summary>
        /// Starts a resume only when no hold is open and no stop is being analyzed. Otherwise the
        /// command is stored, replacing any earlier one, to run when the last hold ends. The mode
        /// compares the new async flag with the one the last stop recorded: async then sync gives
        /// SyncRequested, sync then async gives AsyncRequested.
        /// </summary>
        public void TryBeginResume(string command, bool isAsync, out bool started, out ResumeMode mode)
        {
            lock (this)
            {
                resumeAttempted = true;
                if (holdCount == 0 && state != MainState.AnalyzingStopEvent)
                {
                    started = true;
                    state = MainState.Resuming;
                    stopCount = 0;
                    if (previousResumeAsync && !isAsync)
                        mode = ResumeMode.SyncRequested;
                    else if (isAsync && !previousResumeAsync)
                        mode = ResumeMode.AsyncRequested;
                    else
                        mode = ResumeMode.Unchanged;

                    lastResumeAsync = isAsync;
                    previousResumeAsync = false;
                    pendingStop = null;
                    breakInRequested = false;
                    holdRequested = false;
                    return;
                }

                started = false;
                mode = ResumeMode.Unchanged;
                pendingCommand = command;
                pendingCommandAsync = isAsync;
            }
        }

        public void AcquireHold()
        {
            Interlocked.Increment(ref holdCount);
        }

        /// <summary>
        /// With holds open, delivery waits for EndHold; otherwise the next action is taken now.
        /// </summary>
        public ResumeAction TakeStopEvent()
        {
            lock (this)
            {
                if (holdCount != 0)
                {
                    state = MainState.PerformingDelayedStopHandling;
                    return null;
                }
                return TakeNextAction();
            }
        }

        /// <summary>
        /// Only the last release acts, and not while a stop is still being analyzed (RecordStop
        /// handles that). A stored resume with a positive consolidation timeout is delayed: the
        /// first release starts the dispatcher thread, and each later one pushes the deadline. For
        /// example, with 200 ms, a release at 0 ms sets the deadline to 200, and another at 150 ms
        /// moves it to 350.
        /// </summary>
        public ResumeAction EndHold(int consolidationTimeout)
        {
            lock (this)
            {
                if (Interlocked.Decrement(ref holdCount) != 0)
                    return null;

                if (state == MainState.AnalyzingStopEvent)
                    return null;

                if (pendingCommand != null && !breakInRequested && consolidationTimeout > 0)
                {
                    if (deferredUntil == DateTime.MinValue)
                    {
                        holdRequestCount = 0;
                        new Thread(RunDeferredDispatch).Start();
                    }
                    deferredUntil = DateTime.Now.AddMilliseconds(consolidationTimeout);
                    return null;
                }

                return TakeNextAction();
            }
        }

        public bool IsStopHandlingPending
        {
            get { return breakInRequested || holdRequested; }
        }

        /// <summary>
        /// A stored resume wins unless a break-in is pending. Otherwise the stop is delivered:
        /// nothing when the state is already Stopped, and a generic thread-1 stop when none is
        /// stored. Both branches clear the stored command and stop.
        /// </summary>
        private ResumeAction TakeNextAction()
        {
            ResumeAction action;
            if (pendingCommand != null && !breakInRequested)
            {
                action = new ResumeAction { Command = pendingCommand, Async = pendingCommandAsync };
                state = MainState.PreparingToResume;
                stopCount = 0;
            }
            else
            {
                if (state == MainState.Stopped)
                    return null;

                action = new ResumeAction { Stop = pendingStop };
                if (action.Stop == null)
                    action.Stop = new ItemEventArgs { ThreadId = 1, Reason = GDBController.KnownStopReason.Other };

                if (stopCount > 0)
                    action.Stop.StopCount = stopCount;

                state = MainState.Stopped;
                breakInRequested = false;
                holdRequested = false;
            }

            pendingCommand = null;
            pendingStop = null;
            return action;
        }

        /// <summary>
        /// Any resume stored before this stop is discarded, and the async flag of the last resume
        /// is kept for TryBeginResume's mode comparison.
        /// </summary>
        public void BeginStopAnalysis(ItemEventArgs stop)
        {
            lock (this)
            {
                if (state == MainState.Stopped)
                    stopCount++;

                state = MainState.AnalyzingStopEvent;
                HasStopEvent = true;
                previousResumeAsync = lastResumeAsync;
                lastResumeAsync = false;
                pendingStop = stop;
                pendingCommand = null;
            }
        }

        public void TryPeekPending(out bool neverResumed)
        {
            lock (this)
            {
                if (!resumeAttempted)
                {
                    neverResumed = true;
                    return;
                }
                neverResumed = false;
            }
        }

        public StopCheck GetNextAction()
        {
            lock (this)
            {
                switch (state)
                {
                    case MainState.Stopped:
                        return StopCheck.Stopped2;
                    case MainState.AnalyzingStopEvent:
                    case MainState.PerformingDelayedStopHandling:
                        breakInRequested = true;
                        return StopCheck.Deferred;
                    case MainState.Running:
                    case MainState.Resuming:
                    default:
                        return StopCheck.Running2;
                }
            }
        }

        /// <summary>
        /// A hold is granted at once when the state is stopped or handling a stop, and this also
        /// marks stop handling as pending. A running or resuming target gets null, and the caller
        /// must interrupt it.
        /// </summary>
        public void TryHold(SessionProvider provider, out CompletionHandle hold)
        {
            lock (this)
            {
                if (state == MainState.PerformingDelayedStopHandling || state == MainState.AnalyzingStopEvent || state == MainState.Stopped)
                {
                    if (state == MainState.PerformingDelayedStopHandling && deferredUntil != DateTime.MinValue)
                        holdRequestCount++;

                    holdRequested = true;
                    hold = provider.CreateHold(false);
                    return;
                }
                hold = null;
            }
        }

        public void ResetToStopped()
        {
            lock (this)
            {
                state = MainState.Stopped;
                stopCount = 0;
                lastResumeAsync = false;
            }
        }

        internal bool IsRunningOrResuming
        {
            get { return state == MainState.Running || state == MainState.Resuming; }
        }

        internal void SetStopEventInternal(ItemEventArgs stop)
        {
            lock (this)
            {
                if (stop == null)
                    return;
                pendingStop = stop;
            }
        }

        /// <summary>
        /// An already stored command is kept rather than replaced.
        /// </summary>
        internal void QueueContinue()
        {
            lock (this)
            {
                if (pendingCommand == null)
                    pendingCommand = ContinueCommand;
            }
        }

        internal bool HasPendingResumeInternal()
        {
            lock (this)
                return pendingCommand != null;
        }

        public event Action<ResumeAction> StopReady;

        /// <summary>
        /// Sleeps until the consolidation deadline, then polls every 100 ms while holds remain
        /// open. It then clears the deadline and takes the next action, raising StopReady outside
        /// the lock.
        /// </summary>
        private void RunDeferredDispatch()
        {
            while (true)
            {
                int delay = 0;
                ResumeAction action = null;
                lock (this)
                {
                    DateTime now = DateTime.Now;
                    if (deferredUntil > now)
                        delay = (int)(deferredUntil - now).TotalMilliseconds;
                    else if (holdCount > 0)
                        delay = 100;
                    else
                    {
                        deferredUntil = DateTime.MinValue;
                        action = TakeNextAction();
                    }
                }

                if (action != null)
                {
                    StopReady?.Invoke(action);
                    return;
                }

                Thread.Sleep(delay);
            }
        }

        private MainState state = MainState.Stopped;
        /// <summary>
        /// DateTime.MinValue means no dispatcher thread is running.
        /// </summary>
        private DateTime deferredUntil = DateTime.MinValue;

        public class ResumeAction
        {
            public ItemEventArgs Stop;
            public string Command;
            public bool Async;
        }

        private enum MainState
        {
            Running = 0,
            AnalyzingStopEvent = 1,
            PerformingDelayedStopHandling = 2,
            Stopped = 3,
            PreparingToResume = 4,
            Resuming = 5,
        }

        public enum ResumeMode
        {
            AsyncRequested = 0,
            SyncRequested = 1,
            Unchanged = 2,
        }

        public enum StopCheck
        {
            Stopped2 = 0,
            Deferred = 1,
            Running2 = 2,
        }
    }

    /// <summary>
    /// Lets callers wait for the next stop to obtain a hold, and lets the thread running pre-resume
    /// actions take holds immediately.
    /// </summary>
    private class ResumeGate
    {
        /// <summary>
        /// Only one thread at a time is recorded; 0 means none.
        /// </summary>
        private int holdThreadId;
        private List<PendingHold> pendingHolds = new List<PendingHold>();

        public ResumeGate(ResponseSession session)
        {
            session.StopPrepared += OnStopPrepared;
        }

        /// <summary>
        /// Runs during StopPrepared. Each waiting hold that was not abandoned gets a real hold on
        /// this stop, and its waiter is woken. If the reason differs from the enum's default value,
        /// a continue is then queued, so once those holds are released the target resumes instead
        /// of this stop being delivered.
        /// </summary>
        private void OnStopPrepared(ResponseSession session, StopContext context)
        {
            List<PendingHold> holds = new List<PendingHold>();
            lock (pendingHolds)
            {
                if (pendingHolds.Count == 0)
                    return;
                holds.AddRange(pendingHolds);
                pendingHolds.Clear();
            }

            foreach (PendingHold hold in holds)
            {
                lock (hold)
                {
                    if (!hold.released)
                        hold.Session = context.Session.CreateHold(false);
                    hold.Ready.Set();
                }
            }

            if (context.Reason != default(GDBController.KnownStopReason))
                context.Session.ContinueSession();
        }

        /// <summary>
        /// On the thread inside EnterThreadHold, a TemporaryHold is returned at once. Elsewhere, a
        /// hold is granted immediately if the state allows; otherwise the request is registered and
        /// the target is interrupted. If no heartbeat can be sent, the request is removed and null
        /// is returned.
        /// </summary>
        public PendingHold TryHold(IInterruptHandler handler, ExecutionState state, SessionProvider provider, CommandChannel channel, ResponseSession session)
        {
            PendingHold hold = new PendingHold();
            if (holdThreadId == Thread.CurrentThread.ManagedThreadId)
                hold.Session = new TemporaryHold(holdThreadId);
            else
                state.TryHold(provider, out hold.Session);

            if (hold.Session != null)
                hold.Ready.Set();
            else
            {
                lock (pendingHolds)
                    pendingHolds.Add(hold);

                session.WaitForSettle();
                if (handler == null || !handler.SendHeartbeat(channel, true))
                {
                    lock (pendingHolds)
                        pendingHolds.Remove(hold);
                    return null;
                }
            }
            return hold;
        }

        public IDisposable EnterThreadHold()
        {
            holdThreadId = Thread.CurrentThread.ManagedThreadId;
            return new ActionDisposable(ExitThreadHold);
        }

        private void ExitThreadHold()
        {
            holdThreadId = 0;
        }

        /// <summary>
        /// The lock on the instance orders Take against the grant in OnStopPrepared. Once released
        /// is set, a late grant creates no hold that nobody would dispose.
        /// </summary>
        public class PendingHold
        {
            public CompletionHandle Session;
            public bool released;

            public CompletionHandle Take()
            {
                lock (this)
                {
                    released = true;
                    return Session;
                }
            }

            public EventWaitHandle Ready = new ManualResetEvent(false);
        }

        /// <summary>
        /// Does not touch the hold count. Dispose only checks that it runs on the creating thread,
        /// and every other member throws.
        /// </summary>
        private class TemporaryHold : CompletionHandle, IDisposable
        {
            private int threadId;

            public TemporaryHold(int threadId)
            {
                this.threadId = threadId;
            }

            public CompletionHandle Clone()
            {
                throw new NotSupportedException("Temporary session holds during resume operations cannot be cloned");
            }

            public void Dispose()
            {
                if (Thread.CurrentThread.ManagedThreadId != threadId)
                    throw new NotSupportedException("Temporary session holds during resume operations must be released from the same thread");
            }

            public ItemEventArgs GetStopEvent()
            {
                throw new NotSupportedException("Temporary session holds during resume operations cannot be patched");
            }

            public void Continue()
            {
                throw new NotSupportedException("Temporary session holds during resume operations cannot be aborted");
            }
        }
    }

    /// <summary>
    /// -1 means no thread or frame is known to be selected.
    /// </summary>
    private class SelectionState
    {
        public int CurrentThread = -1;
        public int CurrentFrame = -1;
    }

    /// <summary>
    /// Stores the id plus one, so the default value means no thread. For example, FromThreadId(5)
    /// stores 6 and reads back 5, while default(DebugThread) stores 0 and reads back -1, with
    /// HasThread false. The placeholder -99 also has HasThread false.
    /// </summary>
    public struct DebugThread
    {
        private readonly int encodedId;
        public readonly bool IsExplicit;

        public int ThreadId
        {
            get { return encodedId - 1; }
        }

        public bool IsPlaceholder
        {
            get { return ThreadId == PlaceholderThreadId; }
        }

        private DebugThread(int threadId, bool isExplicit)
        {
            encodedId = threadId + 1;
            IsExplicit = isExplicit;
        }

        public bool HasThread
        {
            get { return ThreadId >= 0; }
        }

        /// <summary>
        /// Not explicit, so with a mapper, SwitchThread refreshes and may send -thread-select.
        /// FromThreadId builds an explicit value that is selected in the mapper only.
        /// </summary>
        public static DebugThread FromThreadRef(RegisterRef thread)
        {
            return new DebugThread(thread.Id, false);
        }

        public static DebugThread FromThreadId(int threadId)
        {
            return new DebugThread(threadId, true);
        }

        /// <summary>
        /// The id text that -thread-select and "--thread" receive.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}", ThreadId);
        }
    }

    /// <summary>
    /// Returned when no real hold is needed. All of its members do nothing, and GetStopEvent gives
    /// null.
    /// </summary>
    private class NullSession : CompletionHandle, IDisposable
    {
        public CompletionHandle Clone()
        {
            return new NullSession();
        }

        void CompletionHandle.Continue()
        {
        }

        public void Dispose()
        {
        }

        public ItemEventArgs GetStopEvent()
        {
            return null;
        }
    }

    private class ExecutionCounter : IDisposable
    {
        private ResponseSession owner;

        public ExecutionCounter(ResponseSession owner)
        {
            this.owner = owner;
            Interlocked.Increment(ref this.owner.commandScopeCount);
        }

        public void Dispose()
        {
            Interlocked.Decrement(ref owner.commandScopeCount);
        }
    }

    public class TimeoutRequest
    {
        public string Message;
        public GDBController.GDBTimeoutDecision Decision;
    }

    /// <summary>
    /// Handlers may rewrite both the command and its async flag before TryExecuteCommand goes
    /// further.
    /// </summary>
    public delegate void CommandFilterHandler(ResponseSession session, ref string command, ref bool isAsync);

    /// <summary>
    /// Execution and AsyncExecution pass through the resume state machine in ExecuteRaw, and Data
    /// enables the "&gt;" check. Standard and Formatted are handled alike there.
    /// </summary>
    private enum CommandMode
    {
        Standard = 0,
        Execution = 1,
        AsyncExecution = 2,
        Formatted = 3,
        Data = 4,
    }

    /// <summary>
    /// Names matched against the -list-features reply. ProcessFeatures acts on ThreadInfo and
    /// DataReadMemoryBytes.
    /// </summary>
    public static class GdbFeatureNames
    {
        public const string FrozenVarObjs = "frozen-varobjs";
        public const string PendingBreakpoints = "pending-breakpoints";
        public const string ThreadInfo = "thread-info";
        public const string DataReadMemoryBytes = "data-read-memory-bytes";
        public const string BreakpointNotifications = "breakpoint-notifications";
    }

    public delegate void TimeoutDecisionCallback(TimeoutRequest request);

    public enum BreakpointChangeKind
    {
        Created = 0,
        Modified = 1,
        Deleted = 2,
    }
}
