/*
 * Maps indexer name subtypes to generalized symbol kinds, scales integers by a percentage, wraps
 * an enum selection, and reads and writes length-prefixed binary tables. Each table starts with a
 * one-byte tag equal to a TableFormat value, then two Int32 header fields and the payload bytes.
 * WriteTable and WriteIntArray produce what ReadTableBytes, ReadTable and OpenTable consume, and
 * WriteRawTable pairs with ReadRawTable. OpenTable records where the payload sits and skips over
 * it, so the bytes are fetched later from a data source rather than from the stream.
 */
using System;
using System.IO;
using MeldeTia.Collections;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

public struct PercentScale
{
    public int Base;
    public int Limit;
    public int Percent;


	/// <summary>
	/// Multiplies in long before dividing so that value * Percent cannot overflow int, and the
	/// quotient truncates toward zero. For example, value 50 with Percent 30 gives 1500 / 100 = 15.
	/// </summary>
	public int Scale(int value)
    {
        return (int)(value * (long)this.Percent / 100L);
    }
}
public static class SymbolTypeMapper
{
    public static GeneralizedSymbolType ToGeneralizedSymbolType(this IndexableNameSubtype subtype)
    {
        GeneralizedSymbolType result;
        switch (subtype)
        {
        case IndexableNameSubtype.Namespace:
            result = GeneralizedSymbolType.Namespace;
            break;
        case IndexableNameSubtype.Class:
            result = GeneralizedSymbolType.Type;
            break;
        case IndexableNameSubtype.Function:
            result = GeneralizedSymbolType.Method;
            break;
        case IndexableNameSubtype.Variable:
            result = GeneralizedSymbolType.Field;
            break;
        case IndexableNameSubtype.Constant:
            result = GeneralizedSymbolType.Constant;
            break;
        // Any subtype not listed above maps to GeneralizedSymbolType.None.
        default:
            result = GeneralizedSymbolType.None;
            break;
        }
        return result;
    }
}
public static class TableSerializer
{
    private enum TableFormat
    {
        Table = 113,
        Raw = 114,
    }

    public class TableReference
    {
        private int entrySize;
        private int length;
        private long offset;

        /// <summary>
        /// Consumes the header, remembers the stream position where the payload begins and advances
        /// past it, which leaves the reader at the start of the next table.
        /// </summary>
        internal TableReference(BinaryReader reader)
        {
            if (reader.ReadByte() == 113)
            {
                this.entrySize = reader.ReadInt32();
                this.length = reader.ReadInt32();
                // The payload must hold whole entries: an entry size of 4 with a length of 10
                // leaves a remainder of 2 and throws.
                if (this.length % this.entrySize != 0)
                {
                    throw new Exception(string.Format("Inconsistent table length: {0}/{1}", this.length, this.entrySize));
                }
                this.offset = reader.BaseStream.Position;
                reader.BaseStream.Position += this.length;
                return;
            }
            throw new Exception("Unsupported format version");
        }

        public byte[] ReadData(IDataSource source)
        {
            return source.a(this.offset, this.length);
        }
    }

    public static void WriteTable(BinaryWriter writer, byte[] data, int entrySize)
    {
        writer.Write((byte)113);
        writer.Write(entrySize);
        writer.Write(data.Length);
        writer.Write(data, 0, data.Length);
    }

    public static void WriteRawTable(BinaryWriter writer, RawTable table)
    {
        writer.Write((byte)114);
        writer.Write(table.c);
        writer.Write(table.a().Length);
        writer.Write(table.a());
    }

    public static void WriteIntArray(BinaryWriter writer, CompactArray<int> values)
    {
        // Each int takes four bytes in BitConverter's machine byte order, so [1, 2] becomes an
        // 8-byte buffer written with entry size 4, which ReadTable accepts.
        byte[] bytes = new byte[values.Length * 4];
        for (int i = 0; i < values.Length; i++)
        {
            BitConverter.GetBytes(values[i]).CopyTo(bytes, i * 4);
        }
        TableSerializer.WriteTable(writer, bytes, 4);
    }

    public static EntryTable ReadTable(BinaryReader reader)
    {
        int entrySize;
        EntryTable result = new EntryTable(TableSerializer.ReadTableBytes(reader, out entrySize));
        // This check runs after the bytes are read and wrapped, so a table with the wrong entry
        // size has already been consumed from the stream when the exception is thrown.
        if (entrySize != 4)
        {
            throw new Exception("Unexpected entry size: " + entrySize);
        }
        return result;
    }

    public static TableSerializer.TableReference OpenTable(BinaryReader reader)
    {
        return new TableSerializer.TableReference(reader);
    }

    public static byte[] ReadTableBytes(BinaryReader reader, out int entrySize)
    {
        if (reader.ReadByte() == 113)
        {
            entrySize = reader.ReadInt32();
            int length = reader.ReadInt32();
            if (length % entrySize != 0)
            {
                throw new Exception(string.Format("Inconsistent table length: {0}/{1}", length, entrySize));
            }
            return reader.ReadBytes(length);
        }
        throw new Exception("Unsupported format version");
    }

    public static RawTable ReadRawTable(BinaryReader reader)
    {
        if (reader.ReadByte() == 114)
        {
            int item = reader.ReadInt32();
            int count = reader.ReadInt32();
            // Unlike ReadTableBytes, this applies no divisibility check, and the first Int32 is
            // passed through unchanged.
            return new RawTable(item, reader.ReadBytes(count));
        }
        throw new Exception("Unsupported format version");
    }
}
public struct EnumSelection
{
    public Enum Value;
    /// <summary>
    /// Alternate stays null unless the two-argument constructor supplies one.
    /// </summary>
    public Enum Alternate;

	public EnumSelection(Enum value)
    {
        this.Alternate = null;
        this.Value = value;
    }

	public EnumSelection(Enum value, EnumFlags alternate)
    {
        this.Value = value;
        this.Alternate = alternate;
    }

	public override string ToString()
    {
        return string.Format("{0}", this.Value);
    }

	/// <summary>
	/// Only Value is checked; Alternate plays no part.
	/// </summary>
	public bool HasValue
    {
        get
        {
            return this.Value != null;
        }
    }
}
