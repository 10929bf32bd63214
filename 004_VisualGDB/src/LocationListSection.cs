/*
 * Decodes one location list at a time into LocationListEntry records, for both the DWARF 5
 * entry-kind format and the older pair-of-addresses format. A current base address carries through
 * the list so that relative entries become absolute. Indexed addresses are looked up through the
 * IDebugAddressReader.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Reads location lists from .debug_loc (DWARF 2 to 4) or .debug_loclists (DWARF 5).
/// </summary>
public class LocationListSection
{
	/// <summary>
	/// Entry-kind codes as defined for .debug_loclists in DWARF 5.
	/// </summary>
	const byte DW_LLE_end_of_list = 0, DW_LLE_base_addressx = 1, DW_LLE_startx_endx = 2, DW_LLE_startx_length = 3,
		DW_LLE_offset_pair = 4, DW_LLE_default_location = 5, DW_LLE_base_address = 6, DW_LLE_start_end = 7, DW_LLE_start_length = 8;

	readonly ElfBase.ElfSectionStream _Stream;
	readonly int _AddressSize;
	readonly bool _IsLoclists;
	readonly bool _BigEndian;
	readonly IDebugAddressReader _Addresses;

	public LocationListSection(ElfBase.ElfSectionStream stream, int addressSize, bool isLoclists, bool bigEndian, IDebugAddressReader addresses)
	{
		_Stream = stream;
		_AddressSize = addressSize;
		_IsLoclists = isLoclists;
		_BigEndian = bigEndian;
		_Addresses = addresses;
	}

	/// <summary>
	/// The entries of the list at the given offset. With applyBaseAddress, addresses relative to
	/// the unit are made absolute with baseAddress (until the list selects another base).
	/// </summary>
	public LocationListEntry[] ReadList(long offset, ulong baseAddress, bool applyBaseAddress)
	{
		var result = new List<LocationListEntry>();
		byte[] b = new byte[8];
		ulong currentBase = applyBaseAddress ? baseAddress : 0;
		// This is the all-ones value for the address size, for example 0xFFFFFFFF for 4 bytes; in
		// the older format a start of this value selects a new base. Sizes of 8 or more take
		// ulong.MaxValue directly, because in C# a 64-bit shift does not give zero.
		ulong largest = _AddressSize >= 8 ? ulong.MaxValue : (1UL << (8 * _AddressSize)) - 1;
		_Stream.Position = offset;
		while (!_Stream.IsAtEnd)
		{
			var entry = new LocationListEntry();
			if (_IsLoclists)
			{
				int kind = _Stream.ReadByte();
				switch (kind)
				{
					case DW_LLE_end_of_list:
						return result.ToArray();
					case DW_LLE_base_addressx:
						currentBase = _Addresses.ReadAddress(_Stream.ReadULEB128(), (byte)_AddressSize);
						// Base-address entries only change the base and add no entry.
						continue;
					case DW_LLE_base_address:
						currentBase = ReadAddress(b);
						continue;
					case DW_LLE_startx_endx:
						entry.Start = _Addresses.ReadAddress(_Stream.ReadULEB128(), (byte)_AddressSize);
						entry.End = _Addresses.ReadAddress(_Stream.ReadULEB128(), (byte)_AddressSize);
						break;
					case DW_LLE_startx_length:
						entry.Start = _Addresses.ReadAddress(_Stream.ReadULEB128(), (byte)_AddressSize);
						entry.End = entry.Start + _Stream.ReadULEB128();
						break;
					case DW_LLE_offset_pair:
						// Offset pairs are relative to the current base: a base of 0x1000 with
						// 0x10 and 0x20 gives 0x1010 to 0x1020.
						entry.Start = currentBase + _Stream.ReadULEB128();
						entry.End = currentBase + _Stream.ReadULEB128();
						break;
					case DW_LLE_default_location:
						// A default entry has no range, so Start and End stay 0.
						entry.IsDefault = true;
						break;
					case DW_LLE_start_end:
						entry.Start = ReadAddress(b);
						entry.End = ReadAddress(b);
						break;
					case DW_LLE_start_length:
						entry.Start = ReadAddress(b);
						entry.End = entry.Start + _Stream.ReadULEB128();
						break;
					default:
						// Position minus one points back at the kind byte just read.
						throw new Exception(string.Format("Unknown location list entry kind {0} at offset 0x{1:x}", kind, _Stream.Position - 1));
				}
				entry.Program = ReadBytes((int)_Stream.ReadULEB128());
			}
			else
			{
				ulong start = ReadAddress(b), end = ReadAddress(b);
				// A pair of zeros ends the list.
				if (start == 0 && end == 0)
					return result.ToArray();
				if (start == largest)
				{
					currentBase = end;
					continue;
				}
				entry.Start = currentBase + start;
				entry.End = currentBase + end;
				// The older format stores the expression length in 2 bytes, while the DWARF 5
				// format uses a ULEB128.
				entry.Program = ReadBytes((int)DebugInfo.ReadUnsigned(_Stream, b, 2, _BigEndian, "location expression length"));
			}
			result.Add(entry);
		}
		// A stream that ends without a terminator still returns the entries read so far.
		return result.ToArray();
	}

	ulong ReadAddress(byte[] b) => DebugInfo.ReadUnsigned(_Stream, b, _AddressSize, _BigEndian, "address");

	byte[] ReadBytes(int length)
	{
		byte[] data = new byte[length];
		if (_Stream.Read(data, 0, length) != length)
			throw new Exception("Truncated location list");
		return data;
	}
}
