/// <summary>
/// Tests TraceFlags against a mask: any shared bit, or all mask bits.
/// </summary>
internal static class FlagExtensions
{
    public static bool Intersects(this TraceFlags flags, TraceFlags mask) => (flags & mask) != 0;

    public static bool ContainsAll(this TraceFlags flags, TraceFlags mask) => (flags & mask) == mask;
}
