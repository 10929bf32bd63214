/// <summary>
/// Operand fields of the Thumb load/store encodings in ThumbEncodings.
/// </summary>
public static class EncodingHelpers
{
	/// <summary>
	/// The combined field of a 16-bit load/store with immediate offset: the base register in bits
	/// 2..0 and the offset, divided by the access size (1 &lt;&lt; shift), in bits 7..3.
	/// </summary>
	public static uint EncodeOffset(uint baseRegister, uint offset, int shift)
	{
		uint scaled = offset >> shift;
		if ((scaled << shift) != offset || scaled > 31u)
			throw new System.Exception(string.Format("Offset {0} cannot be encoded in a 16-bit load/store of {1} bytes", offset, 1 << shift));
		return (scaled << 3) | (baseRegister & 7u);
	}

	/// <summary>
	/// Formats the combined field of EncodeOffset as an assembler memory operand; scale is the
	/// access size in bytes. For example, field 0x0A with scale 4 is "[r2, #4]".
	/// </summary>
	public static string FormatMemoryOperand(uint field, uint scale)
	{
		return string.Format("[r{0}, #{1}]", field & 7u, (field >> 3) * scale);
	}

	/// <summary>
	/// The signed offset of a wide PC-relative load: the magnitude in bits 11..0 and the U (add)
	/// bit in bit 12. With wordScaled the magnitude is an 8-bit count of words (as in VLDR).
	/// </summary>
	public static uint DecodeOffset(uint field, bool wordScaled)
	{
		uint magnitude = wordScaled ? (field & 0xFFu) << 2 : field & 0xFFFu;
		return (field & 0x1000u) != 0 ? magnitude : (uint)-(int)magnitude;
	}

	/// <summary>
	/// The inverse of DecodeOffset: the magnitude of offset with the U bit set for a forward
	/// (non-negative) offset.
	/// </summary>
	public static uint EncodeSignedOffset(int offset, bool wordScaled)
	{
		uint magnitude = (uint)System.Math.Abs(offset);
		uint field = wordScaled ? magnitude >> 2 : magnitude;
		return offset >= 0 ? field | 0x1000u : field;
	}
}
