using System;

/// <summary>
/// An entry of a .debug_ranges list: a range of addresses, a base-address selection (start is the
/// largest address) or the end of the list (both zero). Entries are stored little-endian.
/// </summary>
public struct RangeEntry : IEquatable<RangeEntry>
{
	public ulong Start;
	public ulong End;
	bool _Is64Bit;

	public static readonly RangeEntry Last = new RangeEntry();

	/// <summary>
	/// Reads the entry with the given index from data, where each entry takes entrySize bytes.
	/// </summary>
	public RangeEntry(byte[] data, int index, int entrySize)
	{
		int offset = index * entrySize;
		_Is64Bit = entrySize == GetPackedSize(true);
		if (_Is64Bit)
		{
			Start = BitConverter.ToUInt64(data, offset);
			End = BitConverter.ToUInt64(data, offset + 8);
		}
		else
		{
			Start = BitConverter.ToUInt32(data, offset);
			End = BitConverter.ToUInt32(data, offset + 4);
		}
	}

	public static int GetPackedSize(bool is64Bit) => is64Bit ? 16 : 8;

	public bool IsLast => Start == 0 && End == 0;

	/// <summary>
	/// A base-address selection entry: End holds the new base for the entries after it.
	/// </summary>
	public bool IsBaseEncoding => Start == (_Is64Bit ? ulong.MaxValue : uint.MaxValue);

	public void Pack(byte[] data, ref int offset, bool is64Bit)
	{
		if (is64Bit)
		{
			BitConverter.GetBytes(Start).CopyTo(data, offset);
			BitConverter.GetBytes(End).CopyTo(data, offset + 8);
		}
		else
		{
			BitConverter.GetBytes((uint)Start).CopyTo(data, offset);
			BitConverter.GetBytes((uint)End).CopyTo(data, offset + 4);
		}
		offset += GetPackedSize(is64Bit);
	}

	public bool Equals(RangeEntry other) => Start == other.Start && End == other.End;

	public override bool Equals(object obj) => obj is RangeEntry other && Equals(other);

	public override int GetHashCode() => Start.GetHashCode() ^ End.GetHashCode();

	public override string ToString()
	{
		return string.Format("0x{0:x}-0x{1:x}", Start, End);
	}
}
