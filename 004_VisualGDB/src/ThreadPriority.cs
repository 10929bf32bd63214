/// <summary>
/// Which part of a split advanced editor a line is laid out in: None the whole width (no split),
/// High the area left of the splitter, Low the area right of it.
/// </summary>
public enum ThreadPriority : int
{
    None = 0,
    Low = 1,
    High = 2,
}
