/*
 * Turns a GDB -data-disassemble reply in source-and-assembly mode into one record per source line,
 * and chooses how to disassemble a fixed number of instructions from an address. DisassembleRange
 * keeps only src_and_asm_line tuples that have a file and a line, takes each one's address from
 * its first instruction, and counts its instructions.
 */
using static MiOutput;
using System.Collections.Generic;

public partial class GdbSession : GdbDebugger
{
	public DisassembledLine[] DisassembleRange(ulong startAddress, ulong endAddress)
	{
		// -data-disassemble -s 0x4000fef -e 0x4001000 -- 1
		MiRecord record = RunCommand("-data-disassemble -s 0x{0:x} -e 0x{1:x} -- 1", new object[] { startAddress, endAddress });
		if (record == null)
			return null;
		List<MiNamedResult> asm_insns = record.Results.GetResultList("asm_insns");
		if (asm_insns == null)
			return null;
		List<DisassembledLine> records = new List<DisassembledLine>();

		foreach (MiNamedResult item in asm_insns)
		{
			MiTuple srcannot = item.Value as MiTuple;

			if (srcannot == null)
				continue;

			if (item.Name == "src_and_asm_line")
			{
				string fileName = srcannot.GetString("file");
				int line = srcannot.GetInt("line", -1);
				// The line may be read as an int or as a ulong; a missing or zero line becomes -1,
				// and that entry is skipped.
				if (line == -1)
				{
					line = (int)srcannot.GetUlong("line");
					if (line == 0)
						line = -1;
				}

				if (fileName == null)
					continue;

				if (line == -1)
					continue;

				fileName = MapFileName(fileName);

				IEnumerable<MiValue> insns = srcannot.GetMultiValue("line_asm_insn");
				// A malformed instruction list or tuple makes the whole call return null, not a
				// partial array.
				if (insns == null)
					return null;

				DisassembledLine lr = new DisassembledLine() { FileName = fileName, LineNumber = line };
				bool addrSet = false;

				foreach (MiValue insn in insns)
				{
					MiTuple arch = insn as MiTuple;
					if (arch == null)
						return null;

					lr.InstructionCount++;
					if (!addrSet)
					{
						addrSet = true;
						DisassemblyLine addr = DecodeInstruction(arch);
						if (addr == null)
							return null;
						lr.Address = addr.Address;
					}
				}

				// Consecutive entries for the same file and line are merged, so main.c:12 with 3
				// instructions and then 2 gives one record of 5 at the first address.
				if (records.Count > 0)
				{
					if (lr.FileName == records[records.Count - 1].FileName && lr.LineNumber == records[records.Count - 1].LineNumber)
					{
						records[records.Count - 1].InstructionCount += lr.InstructionCount;
						continue;
					}
				}

				records.Add(lr);
			}
		}

		return records.ToArray();
	}

	public DisassemblyLine[] DisassembleAt(ulong address, int count)
	{
		if (!gdbFeatures.SupportsDisassemble)
			return ReadInstructions(address, count);

		return Disassemble(address, count);
	}
}
