/// <summary>
/// Maps a 64-bit address to an AddressInfo and reports its resolution state through IsResolved.
/// </summary>
public interface IAddressResolver
{
    LanlaLix.AddressInfo ResolveAddress(ulong address);

    bool IsResolved { get; }
}
