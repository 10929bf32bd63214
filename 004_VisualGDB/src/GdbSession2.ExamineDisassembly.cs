/*
 * Reads machine instructions from the debugger by running an x/Ni command at an address and
 * turning each matching console line into a DisassembledInstruction with address, function name,
 * offset, mnemonic and operands. It also asks the debugger for a variable object's path
 * expression, and exposes the disassembly-disabled flag kept in Settings.
 */
using static MiOutput;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using MeldeTia;

public partial class GdbSession2 : GdbSession
{
	private DisassembledInstruction[] GetDisassembly(ulong address, int count)
	{
		CommandResult result = ExecuteCommandFormat("x/{0}i 0x{1:x}", new object[] { count, address });
		if (result == null)
			return null;

		// The loop stops one short of the end so the next line always exists. A line with a
		// symbol-loading notice loses the notice up to its closing dots and takes in the next
		// line. i is stepped back so the merged line is checked again.
		for (int i = 0; i < result.ConsoleOutput.Count - 1; i++)
		{
			string line = result.ConsoleOutput[i];
			int start = line.IndexOf("Reading in symbols for");
			if (start != -1)
			{
				int end = line.IndexOf("...", start);
				if (end != -1)
				{
					result.ConsoleOutput[i] = line.Substring(0, start) + line.Substring(end + 3).TrimStart (new char[]{'\r', '\n'}) + result.ConsoleOutput[i + 1];
					result.ConsoleOutput.RemoveAt(i + 1);
					i--;
				}
			}
		}
		List<DisassembledInstruction> instructions = new List<DisassembledInstruction>();
		foreach (string line in result.ConsoleOutput)
		{
			RegexMatch match = Patterns.DisassemblyLine.Match(line);
			if (match.Success)
			{
				ulong instructionAddress;
				if (!GDBController.GDBWorkaroundDatabase.ParseAddr(match.Groups[2].ToString(), out instructionAddress))
					continue;
				string functionName = match.Groups[3].ToString();

				// A name like <main+12> becomes main with Offset 12. If the text after '+' is not
				// an integer, the name keeps it and Offset stays 0.
				if (functionName.Length > 2 && functionName[0] == '<' && functionName[functionName.Length - 1] == '>')
					functionName = functionName.Substring(1, functionName.Length - 2);

				int offset = 0;

				int plusIndex = functionName.IndexOf('+');
				if (plusIndex != -1 && int.TryParse (functionName.Substring (plusIndex + 1), out offset))
					functionName = functionName.Substring (0, plusIndex);


				if (functionName == "")
					functionName = null;

				string text = match.Groups[4].ToString().Trim();
				DisassembledInstruction instruction = new DisassembledInstruction() { Address = instructionAddress, Text = text, FunctionName = functionName, Offset = offset };

				match = outputPattern.Match(text);
				if (match.Success)
				{
					instruction.Mnemonic = match.Groups[1].ToString();
					instruction.Operands = match.Groups[2].ToString();
				}
				else
				{
					// With no pattern match, single-word text such as nop becomes the mnemonic
					// alone. Otherwise both stay unset.
					if (text.IndexOfAny(new char[] { ' ', '\t' }) == -1)
						instruction.Mnemonic = text.Trim();
				}

				instructions.Add(instruction);
			}
		}

		// Null means no usable output: nothing parsed although the command succeeded, or a single
		// entry with empty text.
		if (instructions.Count == 0 && result.Succeeded)
			return null;
		if (instructions.Count == 1 && string.IsNullOrEmpty (instructions[0].Text))
			return null;

		return instructions.ToArray();
	}

	protected virtual bool TryParseSymbolLine(ref string line)
	{
		return false;
	}

	public string GetVariablePath(VariableObject variable)
	{
		// Synthetic objects get null without any command being sent. A failed command also yields
		// null.
		if (variable.IsSynthetic)
			return null;
		MiResponse response = ExecuteDoneCommand("-var-info-path-expression " + variable.Name, default(CommandOptions2));
		if (response == null)
			return null;
		return response.Results.GetString("path_expr");
	}

	public bool DisassemblyDisabled
	{
		get { return this.Settings.DisableDisassembly; }
		set { this.Settings.DisableDisassembly = value; }
	}
}
