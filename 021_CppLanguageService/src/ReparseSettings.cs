/// <summary>
/// Plain value type; a default instance has IsEnabled false and every length and delay zero.
/// </summary>
public struct ReparseSettings
{
    public bool IsEnabled;
    public int DelayMilliseconds;
    public int MinimumLength;
    public int MaximumLength;
    public int ChunkSize;
}
