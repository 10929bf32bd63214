namespace BSPEngine
{
    /// <summary>
    /// The RAM that a FLASH patcher may use.
    /// </summary>
    public struct RAMLayout
    {
        public ulong Start;
        public ulong Size;
    }
}
