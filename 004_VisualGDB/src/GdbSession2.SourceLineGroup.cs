public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// The instructions that one source line compiled to: the first address and their count.
    /// </summary>
    public class SourceLineGroup
    {
        public string File2;
        public int Line;
        public ulong Address;
        public int InstructionCount;
    }
}
