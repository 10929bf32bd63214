/*
 * Extension helpers that write status lines to build events and plain text lines to an output
 * sink.
 */
using ZalmeZa.Building; using ZalmeZa.Commands;

public static class OutputExtensions
{
    public static void WriteLogLine(this IBuildEvents log, string status, CommandLineAction onClick = null)
    { 
        // Status lines use the progress-status brush with a default source, state and message;
        // onClick is passed on with the line.
        log.StoreLogLine(new LogLine(new LogLineData(status, BrushKind2.ProgressStatus, default(LogSource)), null, null, onClick, default(BuildMessageState), default(BuildMessage)));
    }

    public static void WriteOutputLine(this OutputSink2 collector, string text, SwitchState type, ILifetimeHandle lifetime = null)
    {
        // Only SwitchState.Off sends the text as raw stderr; any other state writes it as plain
        // raw output.
        if (type == SwitchState.Off) collector.Add(text, OutputLineType.RawStderr, lifetime, null);
        else collector.Add(text, OutputLineType.Raw, lifetime, null);
    }
}
