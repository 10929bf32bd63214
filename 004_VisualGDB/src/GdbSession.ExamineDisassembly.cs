/*
 * Reads machine instructions by running GDB's x/Ni shell command and parsing each output line into
 * a DisassemblyLine with address, function name and offset, opcode and operands. Output lines that
 * don't match the expected layout are skipped, not reported. The class also looks up an MI
 * variable's path expression and exposes the disassembly-disabled setting.
 */
using System;
using System.Collections.Generic;
using VisualGDBExtensibility;
using System.Text.RegularExpressions;
using GDBController;

/// <summary>
/// Defines a partial class for GDB controller that implements disassembling stuff
/// </summary>
public partial class GdbSession : GdbDebugger
{ 

    private DisassemblyLine[] ReadInstructions(ulong address, int withCount)
    {
        string line;
        Match m;
        ulong realAddress;
        string str, funcName;
        int commentIndex;
        string asmCode;
        DisassemblyLine asm;
        // Requests withCount instructions at a hex address, e.g. 5 and 0x400000 give "x/5i
        // 0x400000".
        CommandResult res = RunShellCommand("x/{0}i 0x{1:x}", withCount, address);
        if (res == null)
            return null;
        List<DisassemblyLine> lst = new List<DisassemblyLine>();

        foreach (string currline in res.OutputLines)
        {
            line = currline;
            // GDB can append a symbol-loading notice to an instruction line, so it is cut off
            // before matching.
            int readInSymbolsForIndex = line.IndexOf("Reading in symbols for");
            if (readInSymbolsForIndex != -1)
            {
                line = line.Substring(0, readInSymbolsForIndex);
            }

            m = DisasmRegex1.Match(line);
            if (!m.Success)
                continue;

            if (!GDBWorkaroundDatabase.ParseAddr(m.Groups[2].ToString(), out realAddress))
            {
                continue;
            }

            str = m.Groups[3].ToString();
            // A symbol longer than two characters must be wrapped in angle brackets, which are
            // stripped: "<main+12>" becomes "main+12".
            if (str.Length > 2)
            {
                if (str[0] != '<' || str[str.Length - 1] != '>')
                    continue;
                str = str.Substring(1, str.Length - 2);
            }

            int offset = 0;
            // Text after '+' is the offset: "main+12" gives funcName "main" and offset 12. A
            // non-numeric offset skips the line, and with no '+' the offset stays 0.
            commentIndex = str.IndexOf('+');
            if (commentIndex != -1)
            {
                if (!int.TryParse(str.Substring(commentIndex + 1), out offset))
                    continue;
                str = str.Substring(0, commentIndex);
            }

            if (str == "")
                funcName = null;
            else
                funcName = str;

            asmCode = m.Groups[4].ToString().Trim();
            asm = new DisassemblyLine { address = realAddress, codeString = asmCode, funcName = funcName, funcOffset = offset };
            m = keyValuePattern.Match(asmCode);
            // Without an opcode/operands split, only a single token with no spaces or tabs is
            // kept, as the opcode alone.
            if (!m.Success)
            {
                if (asmCode.IndexOfAny(new char[] { ' ', '\t' }) == -1)           //Workaround for GDB bug in x/i command
                    asm.opcode = asmCode.Trim();
                else
                    continue;                                               //It is not an assembly command - skip the line (cannot convert to correct assembly without breaking opcode extraction)
            }
            else
            {
                asm.opcode = m.Groups[1].ToString();
                asm.operands = m.Groups[2].ToString();
            }


            lst.Add(asm);
        }
        // An empty result is null only when GDB reported no error; otherwise an empty array is
        // returned.
        if (lst.Count == 0 && !res.hasError)
            return null;
        return lst.ToArray();
    }

    protected virtual bool TryAdjustOutput(ref string opcode)
    {
        return false;
    }
    /// <summary>
    /// Gets the full expression that refers to the variable
    /// </summary>
    /// <param name="obj">An object that refers to the variable.</param>
    /// <returns>Path expression of the variable</returns>
    public string GetPathExpression(VariableObject obj)
    {
        // Returns the path_expr field of the MI reply, or null when the command gives no record.
        MiOutput.MiRecord res = RunMIBlockingCommand("-var-info-path-expression {0}", obj.command);
        if (res == null)
            return null;
        return res.GetStringProperty("path_expr");
    }

    public bool DisassemblyDisabled 
    {
        get
        {
           return settings.DisableDisassembly;
        }
        set
        {
            settings.DisableDisassembly = value;
        }
    }
}
