/*
 * Stores a mapping from enum values to names as one flat byte block. Serialize lays out a format
 * version, the GUID of the enum type, a slot count and one end offset per slot, followed by
 * null-terminated UTF-8 names. The constructor checks that header against TEnum, and the indexer
 * cuts a name out of the block using two neighbouring offsets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;

public class EnumNameTable<TEnum>
{
    const int FormatVersion = 1;
    readonly byte[] data;

    int offsetTableStart;
    
    int count;
    int stringsStart;

    public static void Serialize(Dictionary<TEnum, string> names, Stream stream)
    {
        // Slots run from 0 up to the largest key, so a sparse enum leaves empty slots in between;
        // keys {0, 2} give three slots.
        int keyCount = ((names == null) || (names.Count == 0)) ? 0 : (1 + names.Keys.Max(key => Convert.ToInt32(key)));
        var offsets = new int[keyCount];
        var encodedNames = new List<byte[]>() { Capacity = keyCount };
        int offset = 0;
        for(int j = 0; j < keyCount; j++)
        {
            byte [] encoded = null;
            if(names.TryGetValue((TEnum) (object) j, out string name) && !string.IsNullOrEmpty(name))
            {
                encodedNames.Add(encoded = Encoding.UTF8.GetBytes(name + "\0"));
            }
            // Each slot holds the end offset of its name in the string area, so a missing or empty
            // name repeats the previous end. With {0:"ab", 2:"c"} and the added terminators, the
            // offsets are 3, 3 and 5.
            offsets[j] = offset += encoded?.Length ?? 0;
        }
        var writer = new BinaryTagWriter(stream);
        writer.a(FormatVersion);
        writer.h(typeof(TEnum).GUID.ToByteArray());
        writer.a(offsets.Length);
        foreach(var entryOffset in offsets)
        {
            writer.a(entryOffset);
        }
        foreach(var encodedName in encodedNames)
        {
            writer.h(encodedName);
        }
    }



    public EnumNameTable(byte [] data)
    {
        this.data = data;
        // The 24 bytes cover the 4-byte version, the 16-byte GUID and the 4-byte count that the
        // checks below read.
        if(data.Length < 24)
        {
            throw new Exception("Data block too short");
        }
        if(BitConverter.ToInt32(data, 0) != FormatVersion)
        {
            throw new Exception("Invalid format version: " + BitConverter.ToInt32(data, 0));
        }
        // This rejects a block that was serialized for a different enum type.
        if(!data.Skip(4).Take(16).SequenceEqual(typeof(TEnum).GUID.ToByteArray()))
        {
            throw new Exception("Mismatching key type GUID");
        }
        count = BitConverter.ToInt32(data, 20);
        offsetTableStart = 24;
        // The names start right after count 4-byte offsets.
        stringsStart = offsetTableStart + count * 4;

    }

    int GetOffset(int index, int defaultValue)
    {
        if(index < 0)
            return defaultValue;
        if(index >= count)
            return defaultValue;
        return BitConverter.ToInt32(this.data, offsetTableStart + index * 4);
    }

    public string this[TEnum key]
    {
        get
        {
            int index = (int)(Object)key;
            if(index < 0)
                return null;
            if(index > count)
                return null;
            // A name runs from the end offset of the previous slot (0 for slot 0) to the end
            // offset of its own slot. With offsets 3, 3 and 5, key 2 reads bytes 3 to 5, while key
            // 1 gets start equal to end and returns null.
            int start = stringsStart + this.GetOffset(index - 1, 0);
            int end = stringsStart + this.GetOffset(index, data.Length - stringsStart);
            if(start == end)
                return null;
            if(start < 0 || end < 0 || start > end || end > data.Length)
                return null;
            // Subtracting one from the length drops the null terminator that Serialize appended.
            return Encoding.UTF8.GetString(data, start, end - start - 1);
        }
    }
}
