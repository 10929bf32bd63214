
/// <summary>
/// Defines five numbered reparse modes and a mutable struct holding reparse enablement, delay,
/// length bounds and chunk size.
/// </summary>
public enum ReparseMode
{
    FixedLineReparse = 1,
    FixedCharReparse = 2,
    BlockLineReparse = 3,
    GCCCharReparse = 4,
    FixedCharRangeReparse = 5
}

public struct ReparseSettings
{
    public bool IsEnabled;
    public int DelayMilliseconds;
    public int MinimumLength;
    public int MaximumLength;
    public int ChunkSize;
}
