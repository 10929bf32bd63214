/*
 * Rebuilds a C++ token format from an 8-byte buffer: bytes 0–3 hold the color and bytes 4–7 the
 * item flags, both read by BitConverter in the machine's byte order.
 */
using System;
using CppEngine;
using ZalmeZa.Editor.Coordinates;

public class CppTokenTypeSerializer : IDecodable
{
    public const string CppLanguageName = "c++";
    public string Label { get { return CppLanguageName; } }

    public IColorMappable Decode(byte[] serialized)
    {
        // Any other length throws, so the read at offset 4 always has four bytes.
        if (serialized.Length != 8)
            throw new ArgumentException("Invalid data size for CppTokenType. Expected 8 bytes.");

        int color = BitConverter.ToInt32(serialized, 0);
        int flags = BitConverter.ToInt32(serialized, 4);

        return new FormatterFactory2.TokenFormat((CppEngine.CppTokenColor)color, new Nullable<ItemFlags>((ItemFlags)flags));
    }
}
