namespace BSPEngine
{
    /// <summary>
    /// An address range that mirrors FLASH at another address: [Address, EndAddress) maps to
    /// PrimaryAddress onwards.
    /// </summary>
    public class FLASHAlias
    {
        public ulong Address;
        public ulong Size;
        public ulong PrimaryAddress;

        public ulong EndAddress => Address + Size;

        public bool ContainsAddress(ulong addr) => addr >= Address && addr < EndAddress;

        public bool TryMapAddress(ulong addr, out ulong mappedAddress)
        {
            if (!ContainsAddress(addr))
            {
                mappedAddress = addr;
                return false;
            }
            mappedAddress = PrimaryAddress + (addr - Address);
            return true;
        }
    }
}
