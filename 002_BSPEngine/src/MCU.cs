namespace BSPEngine
{
    /// <summary>
    /// A device as a BSP describes it.
    /// </summary>
    public class MCU
    {
        public string ID;
        public string UserFriendlyName;
        public string FamilyID;
        /// <summary>
        /// The main FLASH and RAM regions; a base of 0xFFFFFFFF means the region is unknown.
        /// </summary>
        public uint FLASHBase = uint.MaxValue;
        public int FLASHSize;
        public uint RAMBase = uint.MaxValue;
        public int RAMSize;

        public override string ToString() => UserFriendlyName ?? ID;
    }
}
