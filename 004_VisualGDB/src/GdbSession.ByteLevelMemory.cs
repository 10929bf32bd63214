/*
 * Reads and writes target memory through GDB/MI commands. Reading sends -data-read-memory-bytes
 * and decodes the hex "contents" of the first memory tuple. If the text returned through the out
 * parameter says the command is undefined, it clears the ByteLevelMemoryCommandsAvailable flag and
 * falls back to ReadMemoryViaMi. WriteMemory checks the same flag to choose between one byte-level
 * write and a per-byte loop of -data-write-memory commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public partial class GdbSession : GdbDebugger
{
    private byte[] ReadMemoryBytes(ulong address, int length, out UInt32 addressOfData)
    {
        addressOfData = 0;
        MiOutput.MiRecord response = this.g8("-data-read-memory-bytes 0x{0:x} {1}", out string command, address, length);
        if (response == null)
        {
            if (command.Contains("Undefined MI command"))
            {
                // Clearing the flag also sends every later WriteMemory call down the per-byte
                // path.
                this.settings.Features.ByteLevelMemoryCommandsAvailable = false;
                return this.ReadMemoryViaMi(address, length);
            }

            return null;
        }

        string contents = null, offset = null;

        IEnumerable<MiOutput.MiValue> values = response.c.b("memory");
        if (values == null)
            return null;

        // Only the first entry is examined. If that entry is not a tuple, contents stays null and
        // the method returns null.
        foreach (MiOutput.MiValue e in values)                                                         //Parse the response
        {
            if (!(e is MiOutput.MiTuple))
                break;

            contents = (e as MiOutput.MiTuple).g("contents");
            offset = (e as MiOutput.MiTuple).g("offset");
            break;
        }

        if (contents == null)
            return null;

        if (offset != null)                                                                                 //Check the alignment
        {
            // The first two characters of the offset are stripped before hex parsing, so
            // "0x00000000" parses to 0.
            if (!UInt32.TryParse(offset.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out addressOfData))
                return null;

            // A nonzero offset means the data does not start at the requested address, so the read
            // returns null.
            if (addressOfData != 0)
                return null;
        }

        // Each byte takes two hex characters, so "0a1f" gives the bytes 0x0a and 0x1f. An odd
        // trailing character is ignored.
        int length2 = contents.Length / 2;                                                                    //Load actual data
        byte[] data = new byte[length2];

        for (int i = 0; i < length2; i++)
            if (!Byte.TryParse(contents.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out data[i]))
                return null;

        return data;
    }

    public bool WriteMemory(ulong address, byte[] data, int length)
    {
        if (this.settings.Features.ByteLevelMemoryCommandsAvailable)
            return this.WriteMemoryBytes(address, data, length);

        return this.WriteMemoryWords(address, data, length);
    }

    private bool WriteMemoryBytes(ulong address, byte[] data, int length)                    //Use -data-write-memory-bytes command if available
    {
        StringBuilder sb = new StringBuilder();                                             //Encode memory as hex

        // Only the first length bytes are encoded, each as two lowercase hex digits, so length
        // must not exceed data.Length.
        for (int i = 0; i < length; i++)
            sb.AppendFormat("{0:x2}", data[i]);

        CommandResult e = this.ma("-data-write-memory-bytes 0x{0:x} \"{1}\"", address, sb.ToString());
        if (e == null)
            return false;

        MiOutput.MiRecord res = this.e3(e, true, false);
        return res != null && res.b == "done";  //Check the result code

    }

    private bool WriteMemoryWords(ulong address, byte[] data, int length)        //Use -data-write-memory if -data-write-memory-bytes is unavailable
    {
        int i = 0;
        // Each byte at address + i costs one MI round trip. The loop stops at the first failure,
        // and bytes already written stay written.
        for (; i < length; i++)
        {
            MiOutput.MiRecord response = this.e3(this.ma("-data-write-memory 0x{0:x} x 1 {1}", address + (ulong)i, data[i]), true, false);
            if (response == null)
                return false;

            if (response.b != "done")
                return false;
        }
        return true;
    }

}
