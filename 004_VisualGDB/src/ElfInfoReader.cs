/*
 * Reads DWARF abbreviation tables from a section stream and looks up entries by abbreviation code,
 * alongside small value types for compilation-unit address ranges and file/line positions. Parse
 * stores entries in stream order. While the codes run 1, 2, 3 and so on, entries are found by
 * position. Once the run breaks, later codes go into a dictionary, and GetAbbreviation checks
 * which of the two lookups applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalmeZa.ELFParser;

public struct AddressRange
{
	public readonly CompilationUnit Unit;
	public readonly int Start;
	public readonly int End;
	public AddressRange(CompilationUnit unit, int start, int end)
	{
		Unit = unit;
		Start = start;
		End = end;
	}

	public override string ToString()
	{
		// Start and End are offsets from the unit's BaseAddress, so the string shows absolute
		// addresses in hex.
		return $"{Unit}: {Start + (uint)Unit.BaseAddress:x} -> {End + (uint)Unit.BaseAddress:x}";
	}
}

public struct SourceLocation
{
	public readonly string FileName;
	public readonly int Line;

	public bool HasFile { get { return FileName != null; } }

	public SourceLocation(string fileName, int line)
	{
		FileName = fileName; Line = line;
	}

	public SourceLocation OffsetLine(int delta)
	{
		return new SourceLocation(FileName, Line + delta);
	}

	public SourceLocation WithLine(int l)
	{
		return new SourceLocation(FileName, l);
	}

	public override string ToString()
	{
		return $"{FileName}:{Line}";
	}
}

public class AbbreviationTable
{
	public struct AttributeSpec
	{
		public DwarfConstants.dwarf_attribute Attribute;
		public DwarfConstants.dwarf_form Form;
		public long ImplicitValue;

		public override string ToString()
		{
			return $"{Attribute}: {Form}";
		}
	}

	public struct Abbreviation
	{
		public DwarfConstants.dwarf_tag Tag;
		public bool HasChildren;
		public AttributeSpec[] Attributes;
		public bool IsValid { get { return Tag != 0; } }

		public override string ToString()
		{
			return $"{Tag}: {Attributes.Length} attributes";
		}
	}

	private readonly List<Abbreviation> m_Words;
	private readonly Dictionary<uint, int> m_Indices;
	/// <summary>
	/// This is the last code of the leading run in which code n sits at list position n-1. It only
	/// counts when m_Indices is non-null.
	/// </summary>
	private readonly uint m_MaxContinuousIndex;

	public AbbreviationTable(List<Abbreviation> words, Dictionary<uint, int> indices, uint maxContinuousIndex)
	{
		m_Words = words;
		m_Indices = indices;
		m_MaxContinuousIndex = maxContinuousIndex;
	}

	public Abbreviation GetAbbreviation(uint index)
	{
		if (m_Indices != null)
		{
			// Example: codes 1, 2, 5 give a run limit of 2. Code 5 maps through the dictionary to
			// position 2, while code 2 falls through to m_Words[1].
			if (index == 0 || index > m_MaxContinuousIndex)
			{
				int actual;
				if (!m_Indices.TryGetValue(index, out actual))
					throw new Exception("Invalid DWARF abbreviation index: " + index);
				return m_Words[actual];
			}
		}
		else if (index == 0 || index > m_Words.Count)
			throw new Exception("Invalid DWARF abbreviation index: " + index);

		return m_Words[(int)(index - 1)];
	}

	public static AbbreviationTable Parse(ElfBase.ElfSectionStream s, ulong startOfsetInDebugAbbrev)
	{
		var words = new List<Abbreviation>();
		Dictionary<uint, int> indices = null;
		uint maxContinuousIndex = 0;
		s.Seek((long)startOfsetInDebugAbbrev, SeekOrigin.Begin);

		var attributes = new List<AttributeSpec>();

		for (;;)
		{
			var idx = s.ReadULEB128();
			if (idx == 0)
				break;

			Abbreviation newWord = new Abbreviation();

			newWord.Tag = (DwarfConstants.dwarf_tag)(ushort)s.ReadULEB128();
			newWord.HasChildren = s.ReadByte() != 0;

			// One buffer serves every abbreviation. ToArray below copies it, so clearing it here
			// does not change stored entries.
			attributes.Clear();
			for (;;)
			{
				var attrib = (DwarfConstants.dwarf_attribute)(ushort)s.ReadULEB128();
				var form = (DwarfConstants.dwarf_form)(byte)s.ReadULEB128();
				long constValue = 0;
				// A zero attribute paired with a zero form ends this abbreviation's attribute
				// list.
				if (attrib == 0 && form == 0)
					break;
				// An implicit_const attribute keeps its value in the abbreviation itself as
				// SLEB128, not in each entry that uses it.
				if (form == DwarfConstants.dwarf_form.DW_FORM_implicit_const)
					constValue = s.ReadSLEB128();

				attributes.Add(new AttributeSpec() { Attribute = attrib, Form = form, ImplicitValue = constValue });
			}

			// The first out-of-sequence code fixes the run length. Every later code is recorded in
			// the dictionary, even one that is back in sequence.
			if (idx != words.Count + 1 && indices == null)
			{
				maxContinuousIndex = (uint)words.Count;
				indices = new Dictionary<uint, int>();
			}

			if (indices != null)
				indices[idx] = words.Count;

			newWord.Attributes = attributes.ToArray();
			words.Add(newWord);
		}

		return new AbbreviationTable(words, indices, maxContinuousIndex);
	}
}
