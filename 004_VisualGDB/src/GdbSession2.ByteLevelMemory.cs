/*
 * Reads and writes target memory through GDB's MI byte-level commands, falling back to ReadMemory
 * or WriteMemoryBytewise when the debugger lacks them. Reading sends one request, decodes the
 * first returned section's hex contents into bytes and fails on a nonzero offset; writing picks
 * its path from a shared feature flag that a failed read can clear.
 */
using static MiOutput;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public partial class GdbSession2 : GdbSession
{
    private byte[] ReadMemory2(ulong address, int length, out uint unreadableAddresses)
    {
        unreadableAddresses = 0;
        string error;
        MiResponse command = ExecuteWithError(string.Format("-data-read-memory-bytes 0x{0:x} {1}", address, length), out error);
        if (command == null)
            if (error.Contains("Undefined MI command"))
            {
                // Clearing the flag also sends later WriteMemory calls to WriteMemoryBytewise.
                Settings.Features.ByteLevelMemoryCommandsAvailable = false;
                return ReadMemory(address, length);
            }
            else return null;
        string contents = null, offset = null;
        IEnumerable<MiValue> memorySections = command.Results.GetList("memory");
        if (memorySections == null)
            return null;
        // Only the first list entry is examined; if it is not a tuple, contents stays null and the
        // read returns null.
        foreach (MiValue e in memorySections)
        {
            if (!(e is MiTuple))
                break;
            contents = (e as MiTuple).GetString("contents");
            offset = (e as MiTuple).GetString("offset");
            break;
        }

        if (contents == null)
            return null;
        if (offset != null)
            if (!uint.TryParse(offset.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out unreadableAddresses) || unreadableAddresses != 0)
                return null;

        // Two hex digits per byte, so "0a1b" yields {0x0A, 0x1B}; an odd trailing digit is
        // ignored.
        byte[] result = new byte[contents.Length / 2];
        for (int z = 0; z < result.Length; z++)
            if (!byte.TryParse(contents.Substring(z * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out result[z]))
                return null;
        return result;
    }

    public bool WriteMemory(ulong address, byte[] bytes, int length)
    {
        if (Settings.Features.ByteLevelMemoryCommandsAvailable)
            return WriteMemoryBytes(address, bytes, length);
        else return WriteMemoryBytewise(address, bytes, length);
    }

    private bool WriteMemoryBytes(ulong address, byte[] bytes, int length)
    {
        StringBuilder hex = new StringBuilder();
        // Only the first length bytes are encoded, so length must not exceed bytes.Length.
        for (int z = 0; z < length; z++)
            hex.AppendFormat("{0:x2}", bytes[z]);
        CommandResult result = ExecuteMi(string.Format("-data-write-memory-bytes 0x{0:x} \"{1}\"", address, hex), default(CommandOptions2));
        if (result == null)
            return false;
        MiResponse mi = ParseResult(result, true, false);
        if (mi == null)
            return false;
        else return mi.RecordClass == "done";
    }
}
