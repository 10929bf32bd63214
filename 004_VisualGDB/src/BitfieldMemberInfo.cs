/// <summary>
/// Where the bits of a bitfield member lie in the storage unit read at the member's offset:
/// FirstBit counted from the least significant bit, and BitCount bits.
/// </summary>
public class BitfieldMemberInfo
{
	public int FirstBit;
	public int BitCount;

	/// <summary>
	/// The bitfield that the member's DWARF attributes describe, or null for a member that is not
	/// one. bitOffset counts from the start of the structure; storageSize is the size of the
	/// member's type. offset is set to the byte offset of the storage unit that holds the bits.
	/// </summary>
	public static BitfieldMemberInfo FromDWARFTag(int byteSize, int bitSize, int bitOffset, int storageSize, ref int offset)
	{
		if (bitSize <= 0 || bitOffset < 0)
			return null;
		int unitBits = (byteSize > 0 ? byteSize : storageSize) * 8;
		// The storage unit is aligned to its own size, as the compiler places it: bits 35..37 of a
		// structure with 4-byte units are bits 3..5 of the unit at offset 4. A field of a packed
		// structure that crosses such a unit is read from the byte it starts in.
		if (unitBits > 0 && bitOffset % unitBits + bitSize <= unitBits)
			offset = bitOffset / unitBits * (unitBits / 8);
		else
			offset = bitOffset / 8;
		return new BitfieldMemberInfo { FirstBit = bitOffset - offset * 8, BitCount = bitSize };
	}
}
