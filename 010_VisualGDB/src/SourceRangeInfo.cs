/// <summary>
/// The code addresses of one source line: from StartAddress up to EndAddress (exclusive); the
/// default value means the line has no code.
/// </summary>
struct SourceRangeInfo
{
    public readonly ulong StartAddress;
    public readonly ulong EndAddress;

    public SourceRangeInfo(ulong startAddress, ulong endAddress)
    {
        StartAddress = startAddress;
        EndAddress = endAddress;
    }
}
