/*
 * Pairs an address with an index, an optional offset and a type code, and renders them as one line
 * of text.
 */
using System;

public struct AddressReference
{
	public bool HasTypeCode
	{
		get
		{
			return this.TypeCode != 0;
		}
	}

	public override string ToString()
	{
		return string.Format("0x{0:x8} => #{1}+0x{2:x} (Type={3})", new object[]
		{
			this.Address,
			this.Index,
			this.Offset ?? 0uL,
			this.TypeCode
		});
	}

	public ulong Address;

	public int TypeCode;

	public int Index;

	public ulong? Offset;
}
