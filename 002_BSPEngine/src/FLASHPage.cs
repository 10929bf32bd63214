namespace BSPEngine
{
    /// <summary>
    /// The smallest erasable unit of a FLASH bank: Size bytes from Start.
    /// </summary>
    public class FLASHPage
    {
        public int ID;
        public ulong Start;
        public uint Size;
        public IFLASHBank Bank;

        public ulong Limit => Start + Size;

        public override string ToString() => string.Format("#{0} (0x{1:x8}..0x{2:x8})", ID, Start, Limit);
    }
}
