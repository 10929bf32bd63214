/// <summary>
/// The log of a GDB session (what GDB, the gdbserver and the debugged program print), as the
/// session's consoles feed it.
/// </summary>
public class GdbLogSink
{
    /// <summary>
    /// What a console's lines are in the session log: messages of the tools, or the output of the
    /// debugged program.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Program,
    }
}
