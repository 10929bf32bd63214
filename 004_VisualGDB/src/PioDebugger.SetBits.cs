using System.Collections.Generic;

public partial class PioDebugger
{
    /// <summary>
    /// Yields the set bit positions in ascending order. For example, 0b1010 gives 1 and 3, and 0
    /// gives nothing.
    /// </summary>
    public static IEnumerable<int> EnumerateSetBits(uint mask)
    {
        for (int i = 0; i < 32; i++)
            if (((1u << i) & mask) != 0)
                yield return i;
    }
}
