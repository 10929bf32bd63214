using System.Collections.Generic;
using MeldeTia.Tools;
using ZalmeZa.ELFParser;

/// <summary>
/// A type of the program's DWARF debug information, as the live watch and the variable tracer
/// walk it: its name, the table of the program's types it was read from and its size.
/// </summary>
public abstract class DwarfType
{
	public string Name;
	public Table Types;
	/// <summary>
	/// Offset of the type's entry in .debug_info.
	/// </summary>
	public long Offset;

	/// <summary>
	/// The size in bytes; null when the debug information does not give it.
	/// </summary>
	public abstract int? GetSize();

	/// <summary>
	/// The type itself, or for a typedef or a const/volatile qualifier the type it ends at.
	/// </summary>
	public virtual DwarfType Resolve() => this;

	public override string ToString() => Name ?? "(unnamed)";

	/// <summary>
	/// A type with a size of its own (in bytes).
	/// </summary>
	public class SizedType : DwarfType
	{
		public int? Size;

		public override int? GetSize() => Size;
	}

	/// <summary>
	/// A scalar: a base type (with its DW_ATE encoding) or a pointer.
	/// </summary>
	public class ScalarType : SizedType
	{
		/// <summary>
		/// The base type's DW_AT_encoding (DW_ATE_*); 0 for a pointer.
		/// </summary>
		public int Encoding;

		public const int DW_ATE_boolean = 0x02, DW_ATE_float = 0x04, DW_ATE_signed = 0x05, DW_ATE_signed_char = 0x06, DW_ATE_unsigned = 0x07, DW_ATE_unsigned_char = 0x08;
		/// <summary>
		/// The type a pointer points to; -1 for a base type or a pointer to void.
		/// </summary>
		public long PointerTarget = -1;
		public bool IsPointer;
	}

	/// <summary>
	/// An enumeration: its values and the scalar type it is stored as.
	/// </summary>
	public class EnumType : SizedType
	{
		public List<EnumValue> Values = new List<EnumValue>();
		public ScalarType BaseType;

		public struct EnumValue
		{
			public string Name;
			public long Value;
		}
	}

	/// <summary>
	/// A structure, union or class and its members.
	/// </summary>
	public class StructType : SizedType
	{
		public List<Member> Members = new List<Member>();
		public bool IsUnion;

		public DwarfTypeHandle GetHandle() => new DwarfTypeHandle(this);

		/// <summary>
		/// A member: its byte offset, name, type, declaration file and line. For a bitfield,
		/// ByteSize is the storage size, BitSize the width in bits and BitOffset the offset in bits
		/// from the start of the structure; BitOffset is -1 for any other member. IsBase marks a
		/// base class.
		/// </summary>
		public struct Member
		{
			public int Offset;
			public int ByteSize;
			public string Name;
			public int BitSize;
			public long Type;
			public bool IsBase;
			public int BitOffset;
			public int DeclFileIndex;
			public int DeclLine;
			public string DeclFile;

			public override string ToString() => Name ?? "(unnamed)";
		}
	}

	/// <summary>
	/// An array of Count elements (0 when the bound is not given).
	/// </summary>
	public class Array : DwarfType
	{
		public long ElementType;
		public int Count;

		public DwarfType Element => Types.FindType(ElementType);

		public override int? GetSize() => Element?.GetSize() * Count;
	}

	/// <summary>
	/// A typedef or a const, volatile, restrict or atomic qualifier of another type.
	/// </summary>
	public class Alias : DwarfType
	{
		public long Target;

		public override DwarfType Resolve()
		{
			// A chain that loops back on itself ends at the last type seen.
			DwarfType type = this;
			for (int i = 0; i < 64 && type is Alias alias; i++)
			{
				var next = Types.FindType(alias.Target);
				if (next == null)
					return null;
				type = next;
			}
			return type;
		}

		public override int? GetSize() => Resolve()?.GetSize();
	}

	/// <summary>
	/// A type that a variable cannot be watched as (void, a function type).
	/// </summary>
	public class Other : SizedType
	{
		public DwarfConstants.dwarf_tag Tag;
	}

	/// <summary>
	/// The types of a program's debug information, read from their entries on first use.
	/// </summary>
	public class Table
	{
		readonly DwarfReader _Reader;
		readonly Dictionary<long, DebugInfo.DieRecord> _Entries = new Dictionary<long, DebugInfo.DieRecord>();
		readonly Dictionary<long, DebugInfo> _Units = new Dictionary<long, DebugInfo>();
		readonly Dictionary<long, DwarfLineTable> _Files = new Dictionary<long, DwarfLineTable>();
		readonly Dictionary<long, DwarfType> _Types = new Dictionary<long, DwarfType>();

		public Table(DwarfReader reader)
		{
			_Reader = reader;
		}

		/// <summary>
		/// Adds the entries of one unit; files are the unit's line table, for the declaration
		/// files of members.
		/// </summary>
		public void AddUnit(DebugInfo.DieTree tree, DwarfLineTable files)
		{
			foreach (var entry in tree.Entries)
			{
				_Entries[entry.Offset] = entry;
				_Units[entry.Offset] = tree.Unit;
				if (files != null)
					_Files[entry.Offset] = files;
			}
		}

		/// <summary>
		/// The offset in .debug_info that a reference attribute of the entry points to; -1 when the
		/// entry has none.
		/// </summary>
		public long GetReference(DebugInfo.DieRecord entry, DwarfConstants.dwarf_attribute attribute)
		{
			var value = entry.Attributes.GetOrDefault(attribute) as DebugInfo.DieAttributes.AttributeValue.DwarfAttribute;
			if (value == null)
				return -1;
			// Only DW_FORM_ref_addr holds an offset in the section; the other forms count from the
			// start of the unit.
			if (value.Form == DwarfConstants.dwarf_form.DW_FORM_ref_addr)
				return (long)value.Value;
			return _Units[entry.Offset].Offset + (long)value.Value;
		}

		public string GetName(DebugInfo.DieRecord entry) => entry.GetString(DwarfConstants.dwarf_attribute.DW_AT_name, _Reader);

		/// <summary>
		/// The type whose entry is at the given offset; null when there is none.
		/// </summary>
		public DwarfType FindType(long offset)
		{
			if (offset < 0)
				return null;
			if (_Types.TryGetValue(offset, out var type))
				return type;
			if (!_Entries.TryGetValue(offset, out var entry))
				return null;
			type = Read(entry);
			type.Name = type.Name ?? GetName(entry);
			type.Types = this;
			type.Offset = offset;
			// Cached before the members are read, so that a structure that points to itself ends.
			_Types[offset] = type;
			if (type is StructType structure)
				ReadMembers(entry, structure);
			return type;
		}

		DwarfType Read(DebugInfo.DieRecord entry)
		{
			int? size = (int?)entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_byte_size);
			switch (entry.Tag)
			{
				case DwarfConstants.dwarf_tag.DW_TAG_base_type:
					return new ScalarType { Size = size, Encoding = (int)(entry.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_encoding) ?? 0) };
				case DwarfConstants.dwarf_tag.DW_TAG_pointer_type:
				case DwarfConstants.dwarf_tag.DW_TAG_reference_type:
				case DwarfConstants.dwarf_tag.DW_TAG_rvalue_reference_type:
					return new ScalarType { Size = size ?? _Units[entry.Offset].AddressSize, IsPointer = true, PointerTarget = GetReference(entry, DwarfConstants.dwarf_attribute.DW_AT_type) };
				case DwarfConstants.dwarf_tag.DW_TAG_structure_type:
				case DwarfConstants.dwarf_tag.DW_TAG_class_type:
				case DwarfConstants.dwarf_tag.DW_TAG_union_type:
					var structure = new StructType { IsUnion = entry.Tag == DwarfConstants.dwarf_tag.DW_TAG_union_type };
					structure.Size = size;
					return structure;
				case DwarfConstants.dwarf_tag.DW_TAG_enumeration_type:
					var enumeration = new EnumType { Size = size };
					foreach (var value in entry.Children)
						if (value.Tag == DwarfConstants.dwarf_tag.DW_TAG_enumerator)
							enumeration.Values.Add(new EnumType.EnumValue { Name = GetName(value), Value = (long)(value.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_const_value) ?? 0) });
					// Without a DW_AT_type (before DWARF 3), the values are stored as an unsigned
					// integer of the enumeration's size.
					enumeration.BaseType = FindType(GetReference(entry, DwarfConstants.dwarf_attribute.DW_AT_type))?.Resolve() as ScalarType
						?? new ScalarType { Size = size, Name = GetName(entry), Encoding = ScalarType.DW_ATE_unsigned, Types = this };
					return enumeration;
				case DwarfConstants.dwarf_tag.DW_TAG_array_type:
					var array = new Array { ElementType = GetReference(entry, DwarfConstants.dwarf_attribute.DW_AT_type) };
					int count = 1;
					bool hasBound = false;
					foreach (var range in entry.Children)
					{
						if (range.Tag != DwarfConstants.dwarf_tag.DW_TAG_subrange_type)
							continue;
						var length = range.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_count)
							?? range.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_upper_bound) + 1;
						// An array of arrays is watched as one flat array of its elements.
						count *= (int)(length ?? 0);
						hasBound = true;
					}
					array.Count = hasBound ? count : 0;
					return array;
				case DwarfConstants.dwarf_tag.DW_TAG_typedef:
				case DwarfConstants.dwarf_tag.DW_TAG_const_type:
				case DwarfConstants.dwarf_tag.DW_TAG_volatile_type:
				case DwarfConstants.dwarf_tag.DW_TAG_restrict_type:
				case DwarfConstants.dwarf_tag.DW_TAG_atomic_type:
					return new Alias { Target = GetReference(entry, DwarfConstants.dwarf_attribute.DW_AT_type) };
				default:
					return new Other { Size = size, Tag = entry.Tag };
			}
		}

		void ReadMembers(DebugInfo.DieRecord entry, StructType structure)
		{
			foreach (var member in entry.Children)
			{
				if (member.Tag != DwarfConstants.dwarf_tag.DW_TAG_member && member.Tag != DwarfConstants.dwarf_tag.DW_TAG_inheritance)
					continue;
				// A static member has no place in the structure's memory.
				if (member.Attributes.ContainsKey(DwarfConstants.dwarf_attribute.DW_AT_external) || member.Attributes.ContainsKey(DwarfConstants.dwarf_attribute.DW_AT_declaration))
					continue;
				int byteSize = (int)(member.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_byte_size) ?? 0);
				int bitSize = (int)(member.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_bit_size) ?? 0);
				int offset = (int)GetMemberOffset(member);
				int bitOffset = -1;
				if (bitSize > 0)
				{
					var dataBitOffset = member.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_data_bit_offset);
					var msbBitOffset = member.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_bit_offset);
					if (dataBitOffset.HasValue)
						bitOffset = (int)dataBitOffset.Value;
					else if (msbBitOffset.HasValue)
					{
						// DWARF 2 and 3 count the bits from the most significant one of the storage
						// unit at the member's offset (for a little-endian target).
						int storageBits = (byteSize > 0 ? byteSize : (FindType(GetReference(member, DwarfConstants.dwarf_attribute.DW_AT_type))?.GetSize() ?? 0)) * 8;
						bitOffset = offset * 8 + storageBits - (int)msbBitOffset.Value - bitSize;
					}
				}

				int file = (int)(member.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_decl_file) ?? 0);
				structure.Members.Add(new StructType.Member
				{
					Offset = offset,
					ByteSize = byteSize,
					Name = GetName(member),
					BitSize = bitSize,
					Type = GetReference(member, DwarfConstants.dwarf_attribute.DW_AT_type),
					IsBase = member.Tag == DwarfConstants.dwarf_tag.DW_TAG_inheritance,
					BitOffset = bitOffset,
					DeclFileIndex = file,
					DeclLine = (int)(member.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_decl_line) ?? 0),
					DeclFile = file > 0 ? _Files.GetOrDefault(member.Offset)?.GetFilePath(file) : null,
				});
			}
		}

		/// <summary>
		/// DW_AT_data_member_location as a constant, or as the DW_OP_plus_uconst expression that
		/// DWARF 2 writes; 0 for a union member or a bitfield that only has DW_AT_data_bit_offset.
		/// </summary>
		static ulong GetMemberOffset(DebugInfo.DieRecord member)
		{
			var constant = member.Attributes.GetNumber(DwarfConstants.dwarf_attribute.DW_AT_data_member_location);
			if (constant.HasValue)
				return constant.Value;
			var expression = member.GetBlock(DwarfConstants.dwarf_attribute.DW_AT_data_member_location);
			if (expression != null && expression.Length > 1 && expression[0] == 0x23)
			{
				ulong result = 0;
				int shift = 0;
				for (int i = 1; i < expression.Length; i++, shift += 7)
				{
					result |= (ulong)(expression[i] & 0x7f) << shift;
					if ((expression[i] & 0x80) == 0)
						break;
				}
				return result;
			}
			return 0;
		}
	}
}
