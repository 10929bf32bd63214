/// <summary>
/// Which log a GDB session line goes to: the main session log or the raw traffic log; Internal
/// marks a line that the console writes itself (shown dimmed).
/// </summary>
public enum GdbEventTarget
{
    Primary = 0,
    Secondary = 1,
    Internal = 2,
}
