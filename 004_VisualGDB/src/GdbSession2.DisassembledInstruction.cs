public partial class GdbSession2 : GdbSession
{
    /// <summary>
    /// One disassembled instruction: its address, the function and offset it belongs to, its text
    /// split into mnemonic and operands, and its opcode bytes when GDB gave them.
    /// </summary>
    public class DisassembledInstruction
    {
        public ulong Address;
        public string Text;
        public string Mnemonic;
        public string Operands;
        public string FunctionName;
        public int Offset;
        public byte[] Opcodes;

        public override string ToString()
        {
            return string.Format("0x{0:x}: {1}", Address, Text);
        }
    }
}
