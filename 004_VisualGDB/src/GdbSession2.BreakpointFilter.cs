public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// An address range in which breakpoints are treated apart: a software breakpoint there is
    /// set as a hardware one, and breakpoints there are held back while the filter is active.
    /// </summary>
    public class BreakpointFilter
    {
        public ulong Start;
        public ulong End;

        public bool Matches(ulong address)
        {
            return address >= Start && address < End;
        }

        public override string ToString()
        {
            return string.Format("0x{0:x}-0x{1:x}", Start, End);
        }
    }
}
