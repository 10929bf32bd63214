/*
 * Disassembles count instructions starting at addr by running a debugger "di" command and parsing
 * its console text into DisassembledInstruction records. The flavorUnsupported field is shared
 * across calls, so once Intel syntax is rejected, later calls omit it while the field stays set.
 * Each instruction is tagged with the function name from the latest header line before it.
 */
using System.Collections.Generic;
using System.Linq;

public partial class GdbSession2 : GdbSession
{
    private DisassembledInstruction[] Disassemble(ulong addr, int count)
    {
        string flavor = "-F intel";
        if (flavorUnsupported)
            flavor = "";

        CommandResult result = ExecuteCommandFormat("di -s 0x{0:x} -c {1} " + flavor, new object[] { addr, count });
        if (result == null || !result.Succeeded || result.ConsoleOutput == null)
            return null;

        // Any output line mentioning "flavor" is taken as rejection of the -F option, and the
        // command is reissued once without it.
        if (result.ConsoleOutput.FirstOrDefault(s => s.Contains("flavor")) != null)
        {
            flavorUnsupported = true;
            flavor = "";
            result = ExecuteCommandFormat("di -s 0x{0:x} -c {1} " + flavor, new object[] { addr, count });
            if (result == null || !result.Succeeded || result.ConsoleOutput == null)
                return null;
        }

        List<DisassembledInstruction> ret = new List<DisassembledInstruction>();

        // Holds the most recent header's name and stays null for instructions that come before any
        // header.
        string curgroup = null;

        foreach (string s in result.ConsoleOutput.SelectMany(s => s.Split('\n')))
        {
            // A line with a backtick but no bracket is read as a function header, and every other
            // line is tried as an instruction.
            if (s.Contains("`") && !s.Contains("["))
            {
                RegexMatch m = Patterns.FunctionHeader.Match(s);
                if (m.Success)
                    curgroup = m.Groups[1].Value;
            }
            else
            {
                RegexMatch m = Patterns.InstructionLine.Match(s);
                if (m.Success)
                {
                    string addrText = m.Groups[2].Value;
                    // For address text such as "x[0x1000]", only "0x1000" is parsed.
                    int bracket = addrText.IndexOf('[');
                    if (bracket != -1)
                        addrText = addrText.Substring(bracket + 1).TrimEnd(new char[] { ']' });

                    ulong startAddr;
                    if (GDBController.GDBWorkaroundDatabase.ParseAddr(addrText, out startAddr))
                    {
                        var totalSize = int.Parse(m.Groups[3].Value);
                        var verboseDescription = m.Groups[4].ToString().Trim();
                        DisassembledInstruction instruction = new DisassembledInstruction
                        {
                            Address = startAddr,
                            Text = verboseDescription,
                            FunctionName = curgroup,
                            Offset = totalSize
                        };
                        // If this match fails, Mnemonic and Operands stay unset, but the
                        // instruction is still added.
                        m = outputPattern.Match(verboseDescription);
                        if (m.Success)
                        {
                            instruction.Mnemonic = m.Groups[1].ToString();
                            instruction.Operands = m.Groups[2].ToString();
                        }
                        ret.Add(instruction);
                    }
                }
            }
        }
        // Returns an empty array when no lines match; null comes only from a failed command.
        return ret.ToArray();
    }
}
