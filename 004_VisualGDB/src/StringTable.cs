/*
 * Interns strings once each as NUL-terminated UTF-8 in one memory buffer and hands out their byte
 * offsets, which FindOffset and GetString resolve later.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

public class StringTable
{
    Dictionary<string, int> stringOffsets = new Dictionary<string, int>();
    MemoryStream stringData = new MemoryStream();

    public StringTable()
    {
        StreamSocketExtensions.WriteBytes(stringData, new byte[1]);
    }

    public byte[] ToByteArray()
    {
        return stringData.ToArray();
    }

    public long WriteTo(Stream stream)
    {
        // GetBuffer can be longer than the data, so only Length bytes are written.
        stream.Write(stringData.GetBuffer(), 0, (int)stringData.Length);
        return stringData.Length;
    }

    public int Intern(string value)
    {
        if (string.IsNullOrEmpty(value))
            return 0;

        int val;

        if (stringOffsets.TryGetValue(value, out val))
            return val;

        // The offset is the table length before this string's bytes are appended.
        int offset = stringOffsets[value] = (int)stringData.Length;

        StreamSocketExtensions.WriteBytes(stringData, Encoding.UTF8.GetBytes(value + "\x0"));

        return offset;
    }

    public int FindOffset(string value)
    {
        int val;

        // Empty strings are never stored, so this gives -1 for them while Intern gives 0.
        if (!stringOffsets.TryGetValue(value, out val))
            return -1;

        return val;
    }

    public string GetString(int offset)
    {
        return ResourceDecoder.Decode(offset, stringData.GetBuffer(), (int)stringData.Length);
    }
}
