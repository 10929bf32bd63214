/*
 * Sends a GDB/MI -data-disassemble request in mixed source mode and turns its output into
 * source-line groups, each holding a file, line, start address and instruction count. Adjacent
 * entries with the same file and line are merged into one group. GetLines picks a disassembly path
 * depending on whether the debugger is LLDB.
 */
using static MiOutput;
using System.Collections.Generic;

public partial class GdbSession2 : GdbSession
{
    /// <summary>Disassembles the given address range and groups the instructions by the source lines they belong to</summary>
    /// <param name="start">First address of the range</param>
    /// <param name="end">End address of the range</param>
    /// <returns>Source line groups in address order or NULL if the command has failed</returns>
    public SourceLineGroup[] DisassembleRange(ulong start, ulong end)
    {
        // Mode 1 asks for source lines interleaved with their instructions; a null response means
        // the command failed.
        MiResponse response = ExecuteDoneCommand(string.Format("-data-disassemble -s 0x{0:x} -e 0x{1:x} -- 1", start, end), default(CommandOptions2));
        if (response == null)
            return null;

        List<MiInstruction> items = response.Results.GetResultList("asm_insns");
        if (items == null)
            return null;

        // Example: entries foo.c:10 with 3 instructions, then foo.c:10 with 2, become one group of
        // 5 keeping the first group's address.
        List<SourceLineGroup> result = new List<SourceLineGroup>();
        foreach (MiInstruction item in items)
        {
            MiTuple tuple = item.Value as MiTuple;
            if (tuple == null)
                continue;

            if (item.Name != "src_and_asm_line")
                continue;

            string fileName = tuple.GetString("file");
            int line = tuple.GetInt("line", -1);
            // A -1 from the int read triggers a reread as an unsigned value truncated to int,
            // where 0 also counts as no line.
            if (line == -1)
            {
                line = (int)tuple.GetULong("line");
                if (line == 0)
                    line = -1;
            }

            // Entries without a file or line are skipped instead of failing the whole call.
            if (fileName == null || line == -1)
                continue;

            fileName = MapSourceFileName(fileName);
            IEnumerable<MiValue> asmLines = tuple.GetList("line_asm_insn");
            // A missing instruction list here, or a non-tuple instruction below, makes the whole
            // call return null.
            if (asmLines == null)
                return null;

            SourceLineGroup group = new SourceLineGroup { File2 = fileName, Line = line };
            bool addressFound = false;
            foreach (MiValue asmLine in asmLines)
            {
                MiTuple lineDescr = asmLine as MiTuple;
                if (lineDescr == null)
                    return null;

                group.InstructionCount++;

                // Only the first instruction is parsed, to get the group's start address; the rest
                // are just counted.
                if (!addressFound)
                {
                    addressFound = true;
                    DisassembledInstruction insn = ParseInstruction(lineDescr);
                    if (insn == null)
                        return null;

                    group.Address = insn.Address;
                }
            }

            // Merge contiguous statements that report the same source location
            if (result.Count > 0 && group.File2 == result[result.Count - 1].File2 && group.Line == result[result.Count - 1].Line)
                result[result.Count - 1].InstructionCount += group.InstructionCount;
            else
                result.Add(group);
        }

        return result.ToArray();
    }

    public DisassembledInstruction[] GetLines(ulong address, int count)
    {
        // Non-LLDB sessions use GetDisassembly, LLDB sessions use Disassemble.
        if (!VersionInfo.IsLldb)
            return GetDisassembly(address, count);

        return Disassemble(address, count);
    }
}
