using System;
using System.Collections.Generic;

/// <summary>
/// Reads range lists of .debug_rnglists (DWARF 5).
/// </summary>
public class RnglistsReader : RangeReaderBase
{
	const byte DW_RLE_end_of_list = 0, DW_RLE_base_addressx = 1, DW_RLE_startx_endx = 2, DW_RLE_startx_length = 3,
		DW_RLE_offset_pair = 4, DW_RLE_base_address = 5, DW_RLE_start_end = 6, DW_RLE_start_length = 7;

	readonly IDebugAddressReader _Addresses;
	readonly bool _BigEndian;

	public RnglistsReader(ElfBase.ElfSectionStream stream, IDebugAddressReader addresses, bool bigEndian = false)
	{
		Stream = stream;
		_Addresses = addresses;
		_BigEndian = bigEndian;
	}

	/// <summary>
	/// Offset pairs are relative to the unit's base address until a base-address entry changes it.
	/// </summary>
	public override IEnumerable<RangeEntry> ReadRanges(CompilationUnit.CompileUnitHeader header, long offset)
	{
		var result = new List<RangeEntry>();
		byte[] b = new byte[8];
		ulong baseAddress = header.BaseAddress;
		Stream.Position = offset;
		while (!Stream.IsAtEnd)
		{
			int kind = Stream.ReadByte();
			ulong start, end;
			switch (kind)
			{
				case DW_RLE_end_of_list:
					return result;
				case DW_RLE_base_addressx:
					baseAddress = _Addresses.ReadAddress(Stream.ReadULEB128(), header.AddressSize);
					continue;
				case DW_RLE_base_address:
					baseAddress = DebugInfo.ReadUnsigned(Stream, b, header.AddressSize, _BigEndian, "base address");
					continue;
				case DW_RLE_startx_endx:
					start = _Addresses.ReadAddress(Stream.ReadULEB128(), header.AddressSize);
					end = _Addresses.ReadAddress(Stream.ReadULEB128(), header.AddressSize);
					break;
				case DW_RLE_startx_length:
					start = _Addresses.ReadAddress(Stream.ReadULEB128(), header.AddressSize);
					end = start + Stream.ReadULEB128();
					break;
				case DW_RLE_offset_pair:
					start = baseAddress + Stream.ReadULEB128();
					end = baseAddress + Stream.ReadULEB128();
					break;
				case DW_RLE_start_end:
					start = DebugInfo.ReadUnsigned(Stream, b, header.AddressSize, _BigEndian, "range start");
					end = DebugInfo.ReadUnsigned(Stream, b, header.AddressSize, _BigEndian, "range end");
					break;
				case DW_RLE_start_length:
					start = DebugInfo.ReadUnsigned(Stream, b, header.AddressSize, _BigEndian, "range start");
					end = start + Stream.ReadULEB128();
					break;
				default:
					throw new Exception(string.Format("Unknown range list entry kind {0} at offset 0x{1:x}", kind, Stream.Position - 1));
			}
			result.Add(new RangeEntry { Start = start, End = end });
		}
		return result;
	}
}
