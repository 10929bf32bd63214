/*
 * Per-range statistics: start address, size in instructions, and fetch, execute and skip counts.
 */
namespace BSPEngine
{
    public struct InstructionRangeStatistics
    {
        public ulong Address;
        public int SizeInInstructions;
        public InstructionCounts Fetch;
        public InstructionCounts Exec;
        public InstructionCounts Skip;
    }
}
