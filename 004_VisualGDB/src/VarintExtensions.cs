/*
 * Variable-length integers that store 7 bits per byte, least significant group first, with the
 * high bit set on every byte except the last. ReadVarint advances ptr past the bytes it consumes
 * and throws if the buffer ends before the last byte.
 */
using System;
using System.Windows;

public static class VarintExtensions
{
    public static long ReadVarint(this byte[] buffer, ref int ptr, bool signExtend)
    {
        long result = 0;
        int offset = 0;

        while (true)
        {
            if (ptr >= buffer.Length)
                throw new System.Exception("Reached the end of buffer while trying to read a packed value");

            byte b = buffer[ptr++];

            result |= ((long)(b & 0x7F)) << offset;

            if ((b & 0x80) == 0)
                break;

            offset += 7;
        }

        // In signed mode, bit 6 of the last byte is the sign. For example, the single byte 0x7F
        // has offset 0, so its bit 6 is set, and the result becomes 0x7F | ~0x3F = -1.
        if (signExtend && (result & (1L << (offset + 6))) != 0)
        {
            result |= ~((1L << (offset + 6)) - 1);
        }

        return result;
    }

    public static void WriteVarint(this MeldeTia.Collections.CompactArray<byte> target, long value, bool signExtend)
    {
        bool needMore;
        do
        {
            byte b = (byte)(value & 0x7F);

            if (signExtend)
            {
                value >>= 7;
                // Signed writing stops once the rest is all sign bits that agree with bit 6. For
                // example, -1 writes 0x7F, while 64 writes 0xC0 0x00 because 0x40 alone would read
                // back as negative.
                needMore = ((value != 0 || (b & 0x40) != 0) && (value != -1 || (b & 0x40) == 0));
            }
            else
            {
                // The shift is unsigned, so a negative value written in unsigned mode takes ten
                // bytes.
                value = (long)((ulong)value >> 7);
                needMore = (value != 0);
            }

            if (needMore)
                b |= 0x80;

            target.Add(b);
        } while (needMore);
    }
}
