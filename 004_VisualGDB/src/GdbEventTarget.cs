/// <summary>
/// Which log a GDB session line goes to: the main session log or the raw traffic log.
/// </summary>
public enum GdbEventTarget
{
    Primary = 0,
    Secondary = 1,
}
