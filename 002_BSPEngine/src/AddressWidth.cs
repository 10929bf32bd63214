namespace BSPEngine
{
    /// <summary>
    /// Width of the addresses in trace records.
    /// </summary>
    public enum AddressWidth
    {
        Bits32,
        Bits64,
    }
}
