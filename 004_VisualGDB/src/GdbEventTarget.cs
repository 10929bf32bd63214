/// <summary>
/// Which log a GDB session line goes to: the main session log (the lines GDB sent) or the raw
/// traffic log (the commands sent to GDB and the raw lines), which the GDB console shows dimmed.
/// </summary>
public enum GdbEventTarget
{
    Primary = 0,
    Secondary = 1,
}
