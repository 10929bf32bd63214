/*
 * Talks to GDB through machine-interface commands: it writes memory one byte per command, and it
 * turns a disassembly result tuple into a DisassembledInstruction holding its address, text,
 * mnemonic and operands, function name, offset and opcode bytes.
 */
using System;
using System.Globalization;

public partial class GdbSession2 : GdbSession
{
    private bool WriteMemoryBytewise(ulong address, byte[] data, int length)
    {
        // Stops at the first byte whose response is missing or not "done", so the bytes before it
        // stay written; a length of zero returns true.
        for (int offset = 0; offset < length; offset++)
        {
            MiOutput.MiResponse response = ParseResult(ExecuteMi(string.Format("-data-write-memory 0x{0:x} x 1 {1}", address + (ulong)offset, data[offset]), default(CommandOptions2)), true, false);
            if (response == null || response.RecordClass != "done")
                return false;
        }
        return true;
    }

    private DisassembledInstruction ParseInstruction(MiOutput.MiTuple tuple)
    {
        DisassembledInstruction instruction = new DisassembledInstruction();
        // A missing or unparsable address, or missing "inst" text, gives null instead of a partial
        // instruction.
        if (!tuple.TryGetULong("address", out instruction.Address))
            return null;

        instruction.Text = tuple.GetString("inst");
        if (instruction.Text == null)
            return null;

        // When the pattern does not match, Text is kept but Mnemonic and Operands stay unset.
        RegexMatch match = outputPattern.Match(instruction.Text);
        if (match.Success)
        {
            instruction.Mnemonic = match.Groups[1].ToString();
            instruction.Operands = match.Groups[2].ToString();
        }

        instruction.FunctionName = tuple.GetString("func-name");
        instruction.Offset = tuple.GetInt("offset", 0);
        string opcodes = tuple.GetString("opcodes");
        if (opcodes == null)
            return instruction;

        // Opcodes such as "48 89 e5" become {0x48, 0x89, 0xe5}.
        string[] parts = opcodes.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        byte[] bytes = new byte[parts.Length];
        bool failed = false;
        for (int i = 0; i < parts.Length; i++)
        {
            if (!byte.TryParse(parts[i], NumberStyles.AllowHexSpecifier, null, out bytes[i]))
            {
                failed = true;
                break;
            }
        }

        // If any part is not valid hex, Opcodes stays unset instead of holding only the bytes
        // parsed so far.
        if (!failed)
            instruction.Opcodes = bytes;
        return instruction;
    }
}
