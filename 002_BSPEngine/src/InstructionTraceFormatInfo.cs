/*
 * Holds the address width used by an instruction trace format.
 */
namespace BSPEngine
{
    public struct InstructionTraceFormatInfo
    {
        public AddressWidth AddressWidth;
    }
}
