using System.Collections.Generic;

namespace VisualGDB.Integration.RaspberryPi.PIO
{
    /// <summary>
    /// The registers of the RP2040's PIO blocks by their offset in a block (RP2040 datasheet, PIO
    /// register list), so that the debugger can name an address it shows.
    /// </summary>
    public class PioRegisterDatabase
    {
        public class RegisterSpec
        {
            public readonly string Name;
            public readonly uint Address;
            public readonly uint Offset;

            public RegisterSpec(string name, uint address, uint offset)
            {
                Name = name;
                Address = address;
                Offset = offset;
            }

            public override string ToString() => Name;
        }

        readonly Dictionary<uint, string> _NamesByOffset = new Dictionary<uint, string>();

        public PioRegisterDatabase()
        {
            string[] block = { "CTRL", "FSTAT", "FDEBUG", "FLEVEL", "TXF0", "TXF1", "TXF2", "TXF3", "RXF0", "RXF1", "RXF2", "RXF3",
                "IRQ", "IRQ_FORCE", "INPUT_SYNC_BYPASS", "DBG_PADOUT", "DBG_PADOE", "DBG_CFGINFO" };
            for (int i = 0; i < block.Length; i++)
                _NamesByOffset[(uint)i * 4] = block[i];
            for (uint i = 0; i < 32; i++)
                _NamesByOffset[0x48 + i * 4] = "INSTR_MEM" + i;
            string[] stateMachine = { "CLKDIV", "EXECCTRL", "SHIFTCTRL", "ADDR", "INSTR", "PINCTRL" };
            for (uint sm = 0; sm < PioDebugger.StateMachinesPerPio; sm++)
                for (uint i = 0; i < stateMachine.Length; i++)
                    _NamesByOffset[0xc8 + sm * 0x18 + i * 4] = "SM" + sm + "_" + stateMachine[i];
            string[] interrupts = { "INTR", "IRQ0_INTE", "IRQ0_INTF", "IRQ0_INTS", "IRQ1_INTE", "IRQ1_INTF", "IRQ1_INTS" };
            for (uint i = 0; i < interrupts.Length; i++)
                _NamesByOffset[0x128 + i * 4] = interrupts[i];
        }

        /// <summary>
        /// The register at mmioOffset in the block at pioBase (named after the block, e.g.
        /// "PIO0.SM1_ADDR"); null for an offset that holds no register.
        /// </summary>
        public RegisterSpec GetRegisterSpec(uint pioBase, uint mmioOffset)
        {
            if (!_NamesByOffset.TryGetValue(mmioOffset, out var name))
                return null;
            return new RegisterSpec((pioBase == PioDebugger.Pio0Base ? "PIO0." : "PIO1.") + name, pioBase + mmioOffset, mmioOffset);
        }
    }
}
