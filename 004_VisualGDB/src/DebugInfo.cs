using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;
using ZalmeZa.ELFParser;

/// <summary>
/// One unit of .debug_info (DWARF 2 to 5): its header, and on request its debugging information
/// entries with their attribute values.
/// </summary>
public class DebugInfo
{
	/// <summary>
	/// Offset of the unit's length field in .debug_info.
	/// </summary>
	public readonly long Offset;
	public readonly ulong UnitLength;
	public readonly bool Is64BitFormat;
	public readonly ushort Version;
	/// <summary>
	/// DW_UT_* code of a DWARF 5 unit; 1 (DW_UT_compile) for older units.
	/// </summary>
	public readonly byte UnitType;
	public readonly byte AddressSize;
	public readonly ulong AbbrevOffset;
	/// <summary>
	/// Offset of the unit's first entry in .debug_info.
	/// </summary>
	public readonly long FirstEntryOffset;
	public readonly bool IsBigEndian;
	/// <summary>
	/// The unit's DW_AT_str_offsets_base, once its first entry has been read.
	/// </summary>
	public ulong StrOffsetsBase;

	public long EndOffset => Offset + (long)UnitLength + (Is64BitFormat ? 12 : 4);
	public int OffsetSize => Is64BitFormat ? 8 : 4;

	DebugInfo(long offset, ulong unitLength, bool is64BitFormat, ushort version, byte unitType, byte addressSize, ulong abbrevOffset, long firstEntryOffset, bool bigEndian)
	{
		Offset = offset;
		UnitLength = unitLength;
		Is64BitFormat = is64BitFormat;
		Version = version;
		UnitType = unitType;
		AddressSize = addressSize;
		AbbrevOffset = abbrevOffset;
		FirstEntryOffset = firstEntryOffset;
		IsBigEndian = bigEndian;
	}

	public override string ToString()
	{
		return string.Format("unit at 0x{0:x} (DWARF {1})", Offset, Version);
	}

	/// <summary>
	/// Reads the headers of all units from the stream's position on. Units of a version other than
	/// 2 to 5 are passed over.
	/// </summary>
	public static DebugInfo[] ReadUnits(ElfBase.ElfSectionStream stream, bool bigEndian)
	{
		var result = new List<DebugInfo>();
		byte[] b = new byte[8];
		while (stream.Length - stream.Position >= 11)
		{
			var unit = ReadHeader(stream, b, bigEndian, out long end);
			if (unit != null)
				result.Add(unit);
			stream.Position = end;
		}
		return result.ToArray();
	}

	/// <summary>
	/// The header of the unit whose length field is at the given offset in .debug_info.
	/// </summary>
	public static DebugInfo ReadUnitAt(DwarfReader reader, long offset)
	{
		var stream = reader.DebugInfo.Open(true);
		stream.Position = offset;
		return ReadHeader(stream, new byte[8], reader.IsBigEndian, out long end) ?? throw new Exception(string.Format("Unsupported DWARF unit at offset 0x{0:x}", offset));
	}

	static DebugInfo ReadHeader(ElfBase.ElfSectionStream stream, byte[] b, bool bigEndian, out long end)
	{
		{
			long offset = stream.Position;
			ulong length = ReadUnsigned(stream, b, 4, bigEndian, "unit length");
			bool is64 = false;
			if (length == 0xffffffff)
			{
				length = ReadUnsigned(stream, b, 8, bigEndian, "unit length");
				is64 = true;
			}
			end = stream.Position + (long)length;
			if (end > stream.Length)
				throw new IOException(string.Format("DWARF unit at 0x{0:x} runs past the end of .debug_info", offset));

			ushort version = (ushort)ReadUnsigned(stream, b, 2, bigEndian, "unit version");
			if (version >= 2 && version <= 5)
			{
				byte unitType = 1, addressSize;
				ulong abbrevOffset;
				if (version >= 5)
				{
					unitType = (byte)stream.ReadByte();
					addressSize = (byte)stream.ReadByte();
					abbrevOffset = ReadOffset(stream, b, is64, bigEndian, "abbreviation offset");
					switch (unitType)
					{
						case 4: // DW_UT_skeleton
						case 5: // DW_UT_split_compile
							stream.Position += 8;
							break;
						case 2: // DW_UT_type
						case 6: // DW_UT_split_type
							stream.Position += 8 + (is64 ? 8 : 4);
							break;
					}
				}
				else
				{
					abbrevOffset = ReadOffset(stream, b, is64, bigEndian, "abbreviation offset");
					addressSize = (byte)stream.ReadByte();
				}
				return new DebugInfo(offset, length, is64, version, unitType, addressSize, abbrevOffset, stream.Position, bigEndian);
			}
			return null;
		}
	}

	/// <summary>
	/// A section offset: 8 bytes in the 64-bit DWARF format, 4 otherwise.
	/// </summary>
	public static ulong ReadOffset(Stream stream, byte[] buffer, bool is64BitFormat, bool bigEndian, string what)
	{
		return ReadUnsigned(stream, buffer, is64BitFormat ? 8 : 4, bigEndian, what);
	}

	/// <summary>
	/// An unsigned number of 1 to 8 bytes in the given byte order.
	/// </summary>
	public static ulong ReadUnsigned(Stream stream, byte[] buffer, int size, bool bigEndian, string what)
	{
		if (stream.Read(buffer, 0, size) != size)
			throw new IOException("Cannot read DWARF " + what);
		ulong result = 0;
		for (int i = 0; i < size; i++)
			result |= (ulong)buffer[bigEndian ? size - 1 - i : i] << (8 * i);
		return result;
	}

	/// <summary>
	/// Reads one attribute value of the given form. With skip set the value is only passed over
	/// and null is returned.
	/// </summary>
	public DieAttributes.AttributeValue ReadAttributeValue(ElfBase.ElfSectionStream s, AbbreviationTable.AttributeSpec spec, DwarfConstants.dwarf_form form, byte[] b, bool skip)
	{
		long position = s.Position;
		ulong value;
		switch (form)
		{
			case DwarfConstants.dwarf_form.DW_FORM_indirect:
				return ReadAttributeValue(s, spec, (DwarfConstants.dwarf_form)(byte)s.ReadULEB128(), b, skip);
			case DwarfConstants.dwarf_form.DW_FORM_addr:
				value = ReadUnsigned(s, b, AddressSize, IsBigEndian, "address");
				return skip ? null : new DieAttributes.AttributeValue.DwarfAttribute(form, value);
			case DwarfConstants.dwarf_form.DW_FORM_data1:
			case DwarfConstants.dwarf_form.DW_FORM_flag:
			case DwarfConstants.dwarf_form.DW_FORM_strx1:
			case DwarfConstants.dwarf_form.DW_FORM_addrx1:
			case DwarfConstants.dwarf_form.DW_FORM_ref1:
				value = ReadUnsigned(s, b, 1, IsBigEndian, "attribute");
				break;
			case DwarfConstants.dwarf_form.DW_FORM_data2:
			case DwarfConstants.dwarf_form.DW_FORM_strx2:
			case DwarfConstants.dwarf_form.DW_FORM_addrx2:
			case DwarfConstants.dwarf_form.DW_FORM_ref2:
				value = ReadUnsigned(s, b, 2, IsBigEndian, "attribute");
				break;
			case DwarfConstants.dwarf_form.DW_FORM_strx3:
			case DwarfConstants.dwarf_form.DW_FORM_addrx3:
				value = ReadUnsigned(s, b, 3, IsBigEndian, "attribute");
				break;
			case DwarfConstants.dwarf_form.DW_FORM_data4:
			case DwarfConstants.dwarf_form.DW_FORM_strx4:
			case DwarfConstants.dwarf_form.DW_FORM_addrx4:
			case DwarfConstants.dwarf_form.DW_FORM_ref4:
			case DwarfConstants.dwarf_form.DW_FORM_ref_sup4:
				value = ReadUnsigned(s, b, 4, IsBigEndian, "attribute");
				break;
			case DwarfConstants.dwarf_form.DW_FORM_data8:
			case DwarfConstants.dwarf_form.DW_FORM_ref8:
			case DwarfConstants.dwarf_form.DW_FORM_ref_sig8:
			case DwarfConstants.dwarf_form.DW_FORM_ref_sup8:
				value = ReadUnsigned(s, b, 8, IsBigEndian, "attribute");
				break;
			case DwarfConstants.dwarf_form.DW_FORM_sdata:
				value = (ulong)s.ReadSLEB128();
				break;
			case DwarfConstants.dwarf_form.DW_FORM_udata:
			case DwarfConstants.dwarf_form.DW_FORM_ref_udata:
			case DwarfConstants.dwarf_form.DW_FORM_strx:
			case DwarfConstants.dwarf_form.DW_FORM_addrx:
			case DwarfConstants.dwarf_form.DW_FORM_loclistx:
			case DwarfConstants.dwarf_form.DW_FORM_rnglistx:
				value = ReadULEB128Long(s);
				break;
			case DwarfConstants.dwarf_form.DW_FORM_flag_present:
				value = 1;
				break;
			case DwarfConstants.dwarf_form.DW_FORM_implicit_const:
				value = (ulong)spec.ImplicitValue;
				break;
			case DwarfConstants.dwarf_form.DW_FORM_ref_addr:
				// DWARF 2 stored these with the size of an address, later versions as offsets.
				value = ReadUnsigned(s, b, Version <= 2 ? AddressSize : OffsetSize, IsBigEndian, "reference");
				break;
			case DwarfConstants.dwarf_form.DW_FORM_sec_offset:
			case DwarfConstants.dwarf_form.DW_FORM_strp:
			case DwarfConstants.dwarf_form.DW_FORM_line_strp:
			case DwarfConstants.dwarf_form.DW_FORM_strp_sup:
				value = ReadOffset(s, b, Is64BitFormat, IsBigEndian, "offset");
				break;
			case DwarfConstants.dwarf_form.DW_FORM_string:
				{
					string text = s.ReadNullTerminatedString();
					return skip ? null : new DieAttributes.AttributeValue.StringFormValue(form, text);
				}
			case DwarfConstants.dwarf_form.DW_FORM_block1:
				return ReadBlock(s, form, (int)ReadUnsigned(s, b, 1, IsBigEndian, "block length"), skip);
			case DwarfConstants.dwarf_form.DW_FORM_block2:
				return ReadBlock(s, form, (int)ReadUnsigned(s, b, 2, IsBigEndian, "block length"), skip);
			case DwarfConstants.dwarf_form.DW_FORM_block4:
				return ReadBlock(s, form, (int)ReadUnsigned(s, b, 4, IsBigEndian, "block length"), skip);
			case DwarfConstants.dwarf_form.DW_FORM_block:
			case DwarfConstants.dwarf_form.DW_FORM_exprloc:
				return ReadBlock(s, form, (int)s.ReadULEB128(), skip);
			case DwarfConstants.dwarf_form.DW_FORM_data16:
				return ReadBlock(s, form, 16, skip);
			default:
				throw new Exception(string.Format("Unsupported DWARF form 0x{0:x} at offset 0x{1:x}", (int)form, position));
		}

		if (skip)
			return null;

		switch (form)
		{
			case DwarfConstants.dwarf_form.DW_FORM_strx:
			case DwarfConstants.dwarf_form.DW_FORM_strx1:
			case DwarfConstants.dwarf_form.DW_FORM_strx2:
			case DwarfConstants.dwarf_form.DW_FORM_strx3:
			case DwarfConstants.dwarf_form.DW_FORM_strx4:
				return new DieAttributes.AttributeValue.StringFormValue(form, value, this);
			case DwarfConstants.dwarf_form.DW_FORM_strp:
			case DwarfConstants.dwarf_form.DW_FORM_line_strp:
			case DwarfConstants.dwarf_form.DW_FORM_strp_sup:
				return new DieAttributes.AttributeValue.StringFormValue(form, value, null);
			case DwarfConstants.dwarf_form.DW_FORM_ref1:
			case DwarfConstants.dwarf_form.DW_FORM_ref2:
			case DwarfConstants.dwarf_form.DW_FORM_ref4:
			case DwarfConstants.dwarf_form.DW_FORM_ref8:
			case DwarfConstants.dwarf_form.DW_FORM_ref_udata:
				// Unit-relative references are made relative to the start of .debug_info.
				return new DieAttributes.AttributeValue.DwarfAttribute(form, value + (ulong)Offset);
			case DwarfConstants.dwarf_form.DW_FORM_data4:
			case DwarfConstants.dwarf_form.DW_FORM_data8:
			case DwarfConstants.dwarf_form.DW_FORM_sec_offset:
				// These forms may hold offsets into other sections; where the value sits is kept so
				// that it can be patched.
				return new DwarfRangeAttribute(form, value, spec.Attribute, (int)position);
			default:
				return new DieAttributes.AttributeValue.DwarfAttribute(form, value);
		}
	}

	static ulong ReadULEB128Long(Stream s)
	{
		ulong result = 0;
		for (int shift = 0; ; shift += 7)
		{
			int b = s.ReadByte();
			if (b < 0)
				throw new EndOfStreamException("Truncated LEB128 number");
			if (shift < 64)
				result |= (ulong)(b & 0x7F) << shift;
			if ((b & 0x80) == 0)
				return result;
		}
	}

	static DieAttributes.AttributeValue ReadBlock(Stream s, DwarfConstants.dwarf_form form, int length, bool skip)
	{
		if (skip)
		{
			s.Position += length;
			return null;
		}
		byte[] data = new byte[length];
		if (s.Read(data, 0, length) != length)
			throw new IOException("Truncated DWARF block");
		return new DieAttributes.AttributeValue.SingleLocationAttribute(form, data);
	}

	/// <summary>
	/// Reads all entries of the unit.
	/// </summary>
	public DieTree ReadEntries(DwarfReader reader)
	{
		ElfBase.ElfSectionStream stream = reader.DebugInfo.Open(true);
		AbbreviationTable abbreviations = reader.GetAbbrevTable(AbbrevOffset);
		var tree = new DieTree(this);
		byte[] b = new byte[8];
		stream.Position = FirstEntryOffset;
		DieRecord parent = null;
		while (stream.Position < EndOffset)
		{
			long offset = stream.Position;
			uint code = stream.ReadULEB128();
			if (code == 0)
			{
				// A null entry ends the children of the current parent.
				parent = parent?.Parent;
				continue;
			}

			var abbreviation = abbreviations.GetAbbreviation(code);
			var record = new DieRecord(offset, abbreviation.Tag, abbreviation.HasChildren, parent);
			foreach (var spec in abbreviation.Attributes)
			{
				var value = ReadAttributeValue(stream, spec, spec.Form, b, false);
				record.Attributes[spec.Attribute] = value;
			}

			if (tree.Root == null)
			{
				tree.Root = record;
				// Strings given by index need the base from the unit's own entry.
				if (record.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_str_offsets_base) is ulong strBase)
					StrOffsetsBase = strBase;
				else if (Version >= 5)
					StrOffsetsBase = (ulong)(OffsetSize * 2);
			}
			else if (parent != null)
				parent.Children.Add(record);

			tree.Add(record);
			if (abbreviation.HasChildren)
				parent = record;
		}
		return tree;
	}

	/// <summary>
	/// A value of DW_AT_ranges, DW_AT_stmt_list, DW_AT_location and the like given as an offset
	/// into another section, with the place in .debug_info where it is stored.
	/// </summary>
	public class DwarfRangeAttribute : DieAttributes.AttributeValue.DwarfAttribute
	{
		public readonly DwarfConstants.dwarf_attribute attributeType;
		public readonly int offsetInSectionInBytes;

		public DwarfRangeAttribute(DwarfConstants.dwarf_form form, ulong value, DwarfConstants.dwarf_attribute attribute, int offsetInSection)
			: base(form, value)
		{
			attributeType = attribute;
			offsetInSectionInBytes = offsetInSection;
		}
	}

	/// <summary>
	/// The attribute values of one entry.
	/// </summary>
	public class DieAttributes : Dictionary<DwarfConstants.dwarf_attribute, DieAttributes.AttributeValue>
	{
		public ulong? GetNumber(DwarfConstants.dwarf_attribute attribute)
		{
			AttributeValue value;
			if (TryGetValue(attribute, out value) && value is AttributeValue.DwarfAttribute number)
				return number.Value;
			return null;
		}

		public abstract class AttributeValue
		{
			public readonly DwarfConstants.dwarf_form Form;

			protected AttributeValue(DwarfConstants.dwarf_form form)
			{
				Form = form;
			}

			/// <summary>
			/// A number: a constant, flag, address, reference (an offset in .debug_info) or an offset
			/// into another section, by the form.
			/// </summary>
			public class DwarfAttribute : AttributeValue
			{
				public readonly ulong Value;

				public DwarfAttribute(DwarfConstants.dwarf_form form, ulong value)
					: base(form)
				{
					Value = value;
				}

				public bool IsAddress => Form == DwarfConstants.dwarf_form.DW_FORM_addr;

				public bool IsReference
				{
					get
					{
						switch (Form)
						{
							case DwarfConstants.dwarf_form.DW_FORM_ref1:
							case DwarfConstants.dwarf_form.DW_FORM_ref2:
							case DwarfConstants.dwarf_form.DW_FORM_ref4:
							case DwarfConstants.dwarf_form.DW_FORM_ref8:
							case DwarfConstants.dwarf_form.DW_FORM_ref_udata:
							case DwarfConstants.dwarf_form.DW_FORM_ref_addr:
								return true;
							default:
								return false;
						}
					}
				}

				public override string ToString()
				{
					return string.Format("0x{0:x} ({1})", Value, Form);
				}
			}

			/// <summary>
			/// A block of bytes; for location attributes, a DWARF expression.
			/// </summary>
			public class SingleLocationAttribute : AttributeValue
			{
				public readonly byte[] Expression;

				public SingleLocationAttribute(DwarfConstants.dwarf_form form, byte[] expression)
					: base(form)
				{
					Expression = expression;
				}

				public override string ToString()
				{
					return string.Format("<{0}-byte block>", Expression.Length);
				}
			}

			/// <summary>
			/// A string held in the entry itself, or an offset (or index) into a string section.
			/// </summary>
			public class StringFormValue : AttributeValue
			{
				readonly string _Text;
				readonly ulong _Offset;
				readonly DebugInfo _IndexedUnit;

				public StringFormValue(DwarfConstants.dwarf_form form, string text)
					: base(form)
				{
					_Text = text;
				}

				/// <summary>
				/// indexedUnit is the unit whose string offsets table an index refers to (DW_FORM_strx*).
				/// </summary>
				public StringFormValue(DwarfConstants.dwarf_form form, ulong offsetOrIndex, DebugInfo indexedUnit)
					: base(form)
				{
					_Offset = offsetOrIndex;
					_IndexedUnit = indexedUnit;
				}

				public string GetString(DwarfReader reader)
				{
					if (Form == DwarfConstants.dwarf_form.DW_FORM_string)
						return _Text;

					ulong offset = _Offset;
					if (_IndexedUnit != null)
					{
						var offsets = reader.OpenSectionStream(".debug_str_offsets", true);
						offsets.Position = (long)(_IndexedUnit.StrOffsetsBase + _Offset * (ulong)_IndexedUnit.OffsetSize);
						offset = ReadOffset(offsets, new byte[8], _IndexedUnit.Is64BitFormat, _IndexedUnit.IsBigEndian, "string offset");
					}

					ElfBase.ElfSectionStream strings = Form == DwarfConstants.dwarf_form.DW_FORM_line_strp ? reader.DebugLineStr.Open(true) : reader.DebugStr.Open(true);
					if ((long)offset >= strings.Length)
						throw new Exception(string.Format("Invalid DWARF string offset 0x{0:x}", offset));
					strings.Position = (long)offset;
					return strings.ReadNullTerminatedString();
				}

				public override string ToString()
				{
					return _Text ?? string.Format("<string at 0x{0:x}>", _Offset);
				}
			}
		}
	}

	/// <summary>
	/// One debugging information entry.
	/// </summary>
	public class DieRecord
	{
		public readonly long Offset;
		public readonly DwarfConstants.dwarf_tag Tag;
		public readonly bool HasChildren;
		public readonly DieRecord Parent;
		public readonly DieAttributes Attributes = new DieAttributes();
		public readonly List<DieRecord> Children = new List<DieRecord>();

		public DieRecord(long offset, DwarfConstants.dwarf_tag tag, bool hasChildren, DieRecord parent)
		{
			Offset = offset;
			Tag = tag;
			HasChildren = hasChildren;
			Parent = parent;
		}

		/// <summary>
		/// The bytes of a block or expression attribute; null if the entry has no such attribute.
		/// </summary>
		public byte[] GetBlock(DwarfConstants.dwarf_attribute attribute)
		{
			return (Attributes.GetOrDefault(attribute) as DieAttributes.AttributeValue.SingleLocationAttribute)?.Expression;
		}

		public string GetString(DwarfConstants.dwarf_attribute attribute, DwarfReader reader)
		{
			return (Attributes.GetOrDefault(attribute) as DieAttributes.AttributeValue.StringFormValue)?.GetString(reader);
		}

		public override string ToString()
		{
			return string.Format("<0x{0:x}> {1}", Offset, Tag);
		}
	}

	/// <summary>
	/// The entries of one unit, found by their offsets in .debug_info.
	/// </summary>
	public class DieTree
	{
		public readonly DebugInfo Unit;
		public DieRecord Root;
		readonly Dictionary<long, DieRecord> _ByOffset = new Dictionary<long, DieRecord>();

		public DieTree(DebugInfo unit)
		{
			Unit = unit;
		}

		internal void Add(DieRecord record)
		{
			_ByOffset[record.Offset] = record;
		}

		public IEnumerable<DieRecord> Entries => _ByOffset.Values;

		/// <summary>
		/// The entry at the given offset in .debug_info; null if there is none and it is not
		/// required.
		/// </summary>
		public DieRecord GetEntry(long offset, bool required)
		{
			DieRecord record;
			if (_ByOffset.TryGetValue(offset, out record))
				return record;
			if (required)
				throw new Exception(string.Format("No DWARF entry at offset 0x{0:x} in {1}", offset, Unit));
			return null;
		}
	}
}
