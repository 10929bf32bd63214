/// <summary>
/// The kind of a line in the GDB session log. LogMessage and Done are the kinds that the GDB
/// console gives a result record itself (GdbConsoleModel.ParseRecord); Highlighted is a line that
/// the console shows highlighted.
/// </summary>
public enum GdbStreamKind
{
    Console = 0,
    TargetOutput = 1,
    Log = 2,
    Result = 3,
    AsyncExec = 4,
    Notification = 5,
    Malformed = 6,
    Internal = 7,
    Notice = 8,
    Warning = 9,
    Error = 10,
    Debug = 11,
    LogMessage = 12,
    Highlighted = 13,
    Done = 14,
}
