public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// Sizes in bytes of the target's built-in types as GDB reports them through sizeof(); -1 for a
    /// type GDB could not evaluate, 0 while not yet read.
    /// </summary>
    public class PrimitiveTypeSizes
    {
        public int PointerSize;
        public int IntSize;
        public int ShortSize;
        public int LongSize;
        public int LongLongSize;
        public int CharSize;
        public int WCharSize;
        public int FloatSize;
        public int DoubleSize;
        public int LongDoubleSize;
    }
}
