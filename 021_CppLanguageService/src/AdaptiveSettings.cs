using ZalmeZa.Editor.Bufferization.Stateless;

/// <summary>
/// Values start at 1, so a zero-initialised ReparseMode matches no named member.
/// </summary>
public enum ReparseMode
{
    FixedLineReparse = 1,
    FixedCharReparse = 2,
    BlockLineReparse = 3,
    GCCCharReparse = 4,
    FixedCharRangeReparse = 5
}
