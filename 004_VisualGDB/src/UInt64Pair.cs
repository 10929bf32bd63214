/// <summary>
/// Immutable pair of unsigned 64-bit values.
/// </summary>
public class UInt64Pair
{
    /// <summary>
    /// Holds whatever is passed in; no relation between the two values is enforced.
    /// </summary>
    private readonly ulong valueL;
    private readonly ulong bits;

    public UInt64Pair(ulong val, ulong size_bits)
    {
        valueL = val;
        bits = size_bits;
    }

    public ulong First { get { return valueL; } }

    public ulong Second { get { return bits; } }
}
