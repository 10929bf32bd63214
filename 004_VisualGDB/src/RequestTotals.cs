/// <summary>
/// How much a batch of memory requests asked for: the number of requests and their bytes.
/// </summary>
public struct RequestTotals
{
    public int ByteCount;
    public int RequestCount;

    public override string ToString() => string.Format("{0} requests, {1} bytes", RequestCount, ByteCount);
}
