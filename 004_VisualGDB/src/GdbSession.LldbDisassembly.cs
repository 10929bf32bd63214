/*
 * Runs the debugger's di command to disassemble count instructions from startAddress and turns its
 * text output into DisassemblyLine records. Header lines set a function name that is stamped on
 * each later instruction line until the next header; instructions before any header get null. The
 * Intel flavor option is sent unless useDefaultDisassemblyFlavor is set, and this method sets that
 * flag itself once a reply holds the paging prompt text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using System.CodeDom.Compiler;


public partial class GdbSession : GdbDebugger
{
    /// <summary>
    /// Returns null when the command yields no result, fails or has no output, and an empty array
    /// when nothing in the output matches.
    /// </summary>
    private GdbSession.DisassemblyLine[] Disassemble(ulong startAddress, int count)
    {
        CommandResult result = null;
        string flavorOption = "-F intel";
        if (this.useDefaultDisassemblyFlavor)
        {
            flavorOption = string.Empty;
        }
        result = this.ExecuteCommand("di -s 0x{0:x} -c {1} " + flavorOption, startAddress, count);
        if (result == null)
        {
            return null;
        }
        else if (!result.Succeeded)
        {
            return null;
        }
        else if (result.Output == null)
        {
            return null;
        }
        // If any output line contains this prompt text, the command is rerun without the flavor
        // option, and the flag keeps later calls from sending it again.
        if (result.Output.FirstOrDefault((string outputLine) => outputLine.Contains("---Type <return>")) != null)
        {
            this.useDefaultDisassemblyFlavor = true;
            flavorOption = string.Empty;
            result = this.ExecuteCommand("di -s 0x{0:x} -c {1} " + flavorOption, startAddress, count);
            if (result == null)
            {
                return null;
            }
            else if (!result.Succeeded)
            {
                return null;
            }
            else if (result.Output == null)
            {
                return null;
            }
        }
        var lines = new List<GdbSession.DisassemblyLine>();
        string currentFunction = null;
        // Each output entry may hold several lines, so entries are split on the newline and blank
        // pieces are dropped.
        foreach (string line in result.Output.SelectMany((string outputLine) => outputLine.Split(new string[]
                {
                    Environment.NewLine
                }, StringSplitOptions.RemoveEmptyEntries)))
        {
            // A line with a backtick but no bracket is tried as a function header; every other
            // line is tried as an instruction.
            if (line.Contains("`") && !line.Contains("["))
            {
                PatternMatch headerMatch = this.disassemblyPatterns.FunctionHeader.Match(line);
                if (headerMatch.Success)
                {
                    currentFunction = headerMatch.Groups[1].Value;
                }
            }
            else
            {
                PatternMatch lineMatch = this.disassemblyPatterns.InstructionLine.Match(line);
                if (lineMatch.Success)
                {
                    string addressText = lineMatch.Groups[2].Value;
                    // An address written inside brackets, such as "main[0x1000]", is reduced to
                    // the bracketed part, "0x1000".
                    var bracketIndex = addressText.IndexOf('[');
                    if (bracketIndex != -1)
                    {
                        addressText = addressText.Substring(bracketIndex + 1).TrimEnd(']');
                    }
                    ulong address;
                    // Lines whose address does not parse are skipped.
                    if (GDBController.GDBWorkaroundDatabase.ParseAddr(addressText, out address))
                    {
                        // int.Parse throws if the offset group is not a whole number.
                        var offset = int.Parse(lineMatch.Groups[3].Value);
                        var text = lineMatch.Groups[4].ToString().Trim();
                        var disassemblyLine = new GdbSession.DisassemblyLine()
                        {
                            Address = address,
                            Text = text,
                            Function = currentFunction,
                            Offset = offset
                        };
                        // When the instruction text matches, it is split into mnemonic and
                        // arguments; otherwise both stay unset.
                        PatternMatch operandMatch = keyValuePattern.Match(text);
                        if (operandMatch.Success)
                        {
                            disassemblyLine.Mnemonic = operandMatch.Groups[1].ToString();
                            disassemblyLine.Arguments = operandMatch.Groups[2].ToString();
                        }
                        lines.Add(disassemblyLine);
                    }
                }
            }
        }
        return lines.ToArray();
    }
}
