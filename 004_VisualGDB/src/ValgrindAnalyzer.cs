/*
 * Runs a program under a valgrind checker, such as memcheck, drd, helgrind or a custom tool, with
 * GDB attached. The valgrind console output is cut into error messages at the vgdb "action on
 * error" marker and queued, with a semaphore counting each one. When GDB reports a SIGTRAP stop,
 * the newest queued message becomes the stop's description. There is no output file to read, so
 * ReadCallgrindOutput only blocks until a GDB command is sent or ReleaseWaiters runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDBExtensibility;
using VisualGDB.Backend.Subsystems.Debugging;

internal class ValgrindAnalyzer : ProfilerSessionBase
{
    readonly RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings _TaskSettings;
    readonly string _CommandLineOptions;

    protected override string ToolArguments => _CommandLineOptions;

    protected override int GdbPort => _TaskSettings.GDBPort;

    public override void AttachHandlers(GdbSession2 session, PathSegments segments)
    {
        base.AttachHandlers(session, segments);
        // The first command sent through the session sets _RanAnyCommands and unblocks
        // ReadCallgrindOutput.
        session.CommandSent += OnInferiorStopped;
        session.StopPrepared += GetMemcheckMessage;
        ValgrindConsole.OutputReceived += ProcessValgrindOutput;
    }

    private void GetMemcheckMessage(ResponseSession session, StopContext context)
    {
        // Only SIGTRAP stops get a message. It waits at most 500 ms for the analyzer output to
        // arrive.
        if (context.Reason == GDBController.KnownStopReason.SignalReceived && context.Notification?.GetValue("signal-name")?.AsString() == "SIGTRAP")
        {
            string message = this.DequeueOutput(500);
            if (message != null)
                context.Description = message;
        }
    }

    public string DequeueOutput(int timeout)
    {
        for (; ; )
        {
            lock (_FullMessages)
            {
                // Older messages are dropped, so only the most recent one is returned. With three
                // queued, the first two are discarded and the third is returned.
                while (_FullMessages.Count > 1)
                    _FullMessages.Dequeue();

                if (_FullMessages.Count > 0)
                    return _FullMessages.Dequeue();
            }

            // Semaphore releases are not consumed for dropped messages, so a wait may succeed
            // while the queue is empty. The loop then tries again, and returns null only once a
            // wait times out.
            if (!_MemcheckMessageAvailable.WaitOne(timeout))
                return null;
        }
    }

    /// <summary>
    /// Splits the analyzer output into messages at the vgdb "action on error" marker, removes the
    /// "==pid==" prefixes and "Continuing" lines, and queues each message. Lines end in "\n" or,
    /// from a terminal, in "\r\n".
    /// </summary>
    private void ProcessValgrindOutput(string data, SwitchState state)
    {
        try
        {
            // The whole buffer is normalized on each chunk, so a "\r\n" split across two chunks is
            // also turned into "\n" once its second half arrives.
            _MessageBuilder.Append(data).Replace("\r\n", "\n");

            for (; ; )
            {
                string messages = _MessageBuilder.ToString();
                int lastSep = messages.IndexOf("(action on error) vgdb me ... \n");
                // Text after the last marker stays in the builder until a later chunk completes
                // it. The loop handles several messages arriving in one chunk.
                if (lastSep == -1)
                    break;

                _MessageBuilder.Remove(0, lastSep + "(action on error) vgdb me ... \n".Length);

                string[] lines = messages.Substring(0, lastSep).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder builder = new StringBuilder();
                foreach (string str in lines)
                {
                    string ent = str.Trim();
                    // "==12== Invalid read" becomes " Invalid read", keeping the leading space,
                    // and "==12==" on its own becomes "" and is skipped.
                    if (ent.StartsWith("=="))
                    {
                        lastSep = ent.IndexOf("==", 2);

                        if (lastSep != -1)
                            ent = ent.Substring(lastSep + 2);
                    }
                    if (ent == "" || ent.StartsWith(" Continuing "))
                        continue;

                    builder.AppendLine(ent);
                }

                lock (_FullMessages)
                {
                    _FullMessages.Enqueue(builder.ToString());
                }

                // One release for each enqueued message, matching the waits in DequeueOutput.
                _MemcheckMessageAvailable.Release();
            }
        }
        catch
        { }
    }
    StringBuilder _MessageBuilder = new StringBuilder();

    Queue<string> _FullMessages = new Queue<string>();
    Semaphore _MemcheckMessageAvailable = new Semaphore(0, int.MaxValue);

    protected override void ReleaseWaiters()
    {
        // Unblocks ReadCallgrindOutput even if no command was ever sent.
        _RanAnyCommands.Set();
        base.ReleaseWaiters();
    }

    protected override void ReadCallgrindOutput()
    {
        _RanAnyCommands.WaitOne();
    }

    private void OnInferiorStopped(ResponseSession session, string text, ICommandSource data)
    {
        _RanAnyCommands.Set();
    }

    readonly ManualResetEvent _RanAnyCommands = new ManualResetEvent(false);

    public ValgrindAnalyzer(DebugLaunchContext context, RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings settings) : base(context)
    {
        _TaskSettings = settings;

        if (settings is RemoteDebugSubsystemSettings.MemcheckSettings msettings)
            _CommandLineOptions = $"--tool=memcheck --leak-check={msettings.LeakCheckMode} {settings.ExtraArguments}";
        else if(settings is RemoteDebugSubsystemSettings.CustomAnalyzerSettings)
            _CommandLineOptions = settings.ExtraArguments;
        else if(settings is RemoteDebugSubsystemSettings.DRDSettings)
            _CommandLineOptions = "--tool=drd " + settings.ExtraArguments;
        else if (settings is RemoteDebugSubsystemSettings.HelgrindSettings)
            _CommandLineOptions = "--tool=helgrind " + settings.ExtraArguments;
        else
            throw new Exception("Unsupported Linux dynamic analyzer");
    }
}
