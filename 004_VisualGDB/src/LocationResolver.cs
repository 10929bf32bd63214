/*
 * Turns DWARF debug info from an ELF image into a variable's location descriptor, and reads
 * address ranges from a range section. LocationResolver loads the function's DIE tree once in its
 * constructor and records how the function's frame base is expressed. ResolveLocation then picks a
 * location program, either a single expression or a location-list entry chosen by pc, and
 * translates it into a LocationBuilder. A frame-base-relative result is rewritten against the CFA
 * or the function's own frame-base program. A CFA-relative result is completed from the FDE
 * covering pc, its CIE and the computed CFI row. RangeListReader walks fixed-size range entries
 * from a given position, applying base-address entries, until an end marker.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.ELFParser;
using MeldeTia.Tools;

/// <summary>
/// Resolves variable locations using a static snapshot of an ELF file.
/// Variable values are not read here, hence this logic returns DWARF locations rather than values
/// </summary>
public class LocationResolver
{
	/// <summary>
	/// A frame-base attribute made of only this one opcode means the frame base equals the CFA.
	/// </summary>
	const byte DW_OP_call_frame_cfa = 0x9c;

	readonly DwarfReader Image;
	readonly CompilationUnit Unit;
	readonly FdeIndex FDEList;
	readonly LocationReaderFactory Disassembler;
	readonly DebugInfo.DieTree _cu;
	/// <summary>
	/// Opened on the first location-list lookup and reused by later calls.
	/// </summary>
	LocationListSection _locationLists;
	/// <summary>
	/// Holds the function's frame-base program when it is anything other than the single CFA
	/// opcode; stays null when frameKnown was passed or the attribute is absent.
	/// </summary>
	byte[] _dwarf_frame;
	readonly bool _frameKnown = false;
	readonly string _functionName;

	public LocationResolver(DwarfReader image, FdeIndex fdeList, LocationReaderFactory disassembler, CompilationUnit unit, int function_nx, string functionName, bool frameKnown)
	{
		Image = image;
		FDEList = fdeList;
		Disassembler = disassembler;
		Unit = unit;
		_functionName = functionName;
		_frameKnown = frameKnown;

		_cu = unit.LoadEntries(image);
		// The function record must exist even when frameKnown is true, but then the tag check and
		// frame-base lookup are skipped.
		DebugInfo.DieRecord t = _cu.GetEntry(function_nx, true) ?? throw new Exception("Failed to load function record");
		if (frameKnown)
			return;
		if (!CompilationUnit.IsFunctionTag(t.Tag))
			throw new Exception(functionName + " is not a function");

		byte[] frameLoc = t.GetBlock(DwarfConstants.dwarf_attribute.DW_AT_frame_base);
		// A block of exactly {0x9c} sets _frameKnown; any other block, or null, is stored in
		// _dwarf_frame.
		if (frameLoc != null && frameLoc.Length == 1 && frameLoc[0] == DW_OP_call_frame_cfa)
			_frameKnown = true;
		else
			_dwarf_frame = frameLoc;
	}

	[Flags]
	public enum ResolveFlags
	{
		None = 0,
		/// <summary>
		/// Lets ResolveLocation use the earliest-starting non-default list entry when no entry
		/// matches pc.
		/// </summary>
		AllowFallback = 0x1,
	}

	/// <summary>
	/// Gets the final location (takes locations lists into account).
	/// </summary>
	public DebugFrame GetVariableLocation(CompilationUnit.Function2 v, ulong pc = 0, ResolveFlags flags = ResolveFlags.None, System.IO.StreamWriter log = null, string prefix = "")
	{
		// Only variable DIEs carry a location to resolve, so function entries are rejected.
		if (v.IsFunction)
			throw new Exception(v.Name + " is not a variable");
		return ResolveLocation(v.DieOffset, v.Name, pc, flags, log, prefix);
	}

	/// <summary>
	/// Gets the final location (takes locations lists into account)
	/// </summary>
	/// <param name="log">Optional writer for tracing</param>
	/// <param name="pc">PC to use for resolving the location list</param>
	public DebugFrame ResolveLocation(int variableDIE, string variableName, ulong pc = 0, ResolveFlags flags = ResolveFlags.None, System.IO.StreamWriter log = null, string prefix = "")
	{
		DebugInfo.DieRecord die = _cu.GetEntry(variableDIE, true);
		DwarfExpression locator = null;

		DebugInfo.DieAttributes.AttributeValue location = die.Attributes.GetOrDefault(DwarfConstants.dwarf_attribute.DW_AT_location);
		if (location is DebugInfo.DieAttributes.AttributeValue.DwarfAttribute locationList)
		{
			// The attribute value is an offset into the location-list section.
			long offset = (long)locationList.Value;

			if (log != null)
				log.WriteLine(string.Format("{0}{1}::{2} has a location list at 0x{3:x}", prefix, _functionName, variableName, offset));

			if(_locationLists == null)
				_locationLists = Disassembler.OpenLocationLists(Image, Unit.Header.AddressSize, _cu.Unit.Version >= 5);
			// Without a location-list section no location can be produced.
			if (_locationLists == null)
				return null;

			LocationListEntry[] lists = _locationLists.ReadList(offset, Unit.Header.BaseAddress, true);
			LocationListEntry current = default(LocationListEntry), overlapping = default(LocationListEntry), equal = default(LocationListEntry), toAll = default(LocationListEntry);

			// The first entry containing pc becomes current; without a log the loop stops there,
			// with a log it keeps going so every remaining entry is still dumped.
			foreach (LocationListEntry list in lists.EnsureNotNull())
			{
				if (log != null)
				{
					log.WriteLine(string.Format("{0}\t[location list entry for 0x{1:x8}-0x{2:x8} <{3}-byte program>]", prefix, list.Start, list.End, list.Length));
					Disassembler.Decode(list.Program, Unit.Header, Image.IsBigEndian).Dump(log, prefix + "\t\t");
				}

				if (list.Contains(pc))
				{
					if (current.Program == null)
					{
						current = list;
						if (null != log)
						{
							log.WriteLine(string.Format("{0}\t=== result@0x{1:x8}: {2} ===", prefix, pc, locator));
							log.WriteLine(prefix + "Showing the remaining entries for debuging purposes");
						}
						else
							break;
					}
				}

				// An entry ending exactly at pc is kept as the second choice.
				if (list.End == pc)
					equal = list;

				// Default entries apply to every pc. Among the rest, the lowest Start wins, and on
				// equal Start the later End wins: 0x100-0x140 beats 0x100-0x110.
				if (list.IsDefault)
					toAll = list;
				else if (overlapping.Program == null || list.Start < overlapping.Start || (list.Start == overlapping.Start && list.End > overlapping.End))
					overlapping = list;
			}

			// Priority is: the entry containing pc, then an entry ending at pc, then a default
			// entry; the widest overlapping entry is used only with AllowFallback.
			byte[] program = current.Program ?? equal.Program ?? toAll.Program;
			if(program == null && flags.HasFlag(ResolveFlags.AllowFallback))
				program = overlapping.Program;

			if (program != null)
			{
				if (log != null)
					log.WriteLine(prefix + "Running a DWARF program...");
				locator = Disassembler.Decode(program, Unit.Header, Image.IsBigEndian);
			}
		}
		else if (location is DebugInfo.DieAttributes.AttributeValue.SingleLocationAttribute locationProgram)
		{
			if (log != null)
			{
				log.WriteLine(prefix + _functionName + "::" + variableName + " has a single location program:");
				Disassembler.Decode(locationProgram.Expression, Unit.Header, Image.IsBigEndian).Dump(log, prefix + "\t");
			}

			locator = Disassembler.Decode(locationProgram.Expression, Unit.Header, Image.IsBigEndian);
		}

		DebugFrame.LocationBuilder result = new DebugFrame.LocationBuilder();
		// Returns null if no program was selected, the decoded expression is not translatable, or
		// translation fails.
		if (!((locator as DwarfExpression.TranslatableExpression)?.Translate(result) ?? false))
			return null;

		if (log != null)
			log.WriteLine(string.Format("{0}DWARF location expression translated to {1}", prefix, result));

		bool hasExtraFlags = false;
		// If the frame base is the CFA, the kind is relabelled so the CFA block below finishes it.
		// Otherwise the frame-base program is translated into the same builder to combine with the
		// variable's offset. hasExtraFlags later marks the result as frame relative.
		if (result.Kind == DebugFrame.LocationBuilder.LocationKind.FrameBaseRelative)
		{
			hasExtraFlags = true;
			if (_frameKnown)
				result.SetKind(DebugFrame.LocationBuilder.LocationKind.CfaRelative);
			else if (_dwarf_frame != null)
			{
				result.SetKind(DebugFrame.LocationBuilder.LocationKind.Complete);
				if (((Disassembler.Decode(_dwarf_frame, Unit.Header, Image.IsBigEndian)) as DwarfExpression.TranslatableExpression)?.Translate(result) != true)
					return null;
			}
			else
				return null;

			if (log != null)
				log.WriteLine(string.Format("{0}Resolved frame base. New location: {1}", prefix, result));
		}

		if (result.Kind == DebugFrame.LocationBuilder.LocationKind.CfaRelative)
		{
			if (log != null)
				log.WriteLine(string.Format("{0}Resolving CFA @0x{1:x8}...", prefix, pc));
			ElfBase.ElfSectionStream section = Image.OpenSectionStream(".debug_frame", false);
			if (section == null)
				return null;
			CallFrameReader parser = new CallFrameReader(Disassembler, section, Unit.Header.AddressSize, Image.IsBigEndian);
			// Finds the last FDE starting at or before pc. With starts 0x100, 0x200, 0x300 and pc
			// 0x250, n ends at 1. A null FDE list gives -1, so the loop is skipped and the result
			// stays CFA-relative.
			int n = FDEList?.FdeEntries?.BinarySearchForLowerBound(pc, (v, v2) => v.StartAddress.CompareTo(v2)) ?? -1;
			while (n >= 0 && n < FDEList.FdeEntries.Length - 1 && FDEList.FdeEntries[n + 1].StartAddress <= pc)
				n++;
			// Walks backwards. An FDE ending before pc, or one whose CIE cannot be read, moves to
			// the previous FDE; an FDE starting after pc, or one without instructions, ends with
			// null.
			while (n >= 0 && n < FDEList.FdeEntries.Length)
			{
				FdeEntry entry = FDEList.FdeEntries[n];
				if (entry.StartAddress > pc)
				{
					if (log != null)
						log.WriteLine(string.Format("{0}FDE for 0x{1:x8} exceeds PC. Stopping.", prefix, entry.StartAddress));
					return null;
				}
				CallFrameReader.FdeRecord fde = parser.ReadAt(entry.Offset) as CallFrameReader.FdeRecord;
				if (((CallFrameReader.FdeDetails)fde)?.Instructions == null)
				{
					if (log != null)
						log.WriteLine(string.Format("{0}FDE for 0x{1:x8} is empty", prefix, entry.StartAddress));
					return null;
				}

				if (log != null)
				{
					log.WriteLine(string.Format("{0}Loaded FDE for 0x{1:x8} from offset {2}", prefix, entry.StartAddress, entry.Offset));
					fde.Dump(log, prefix + "\t");
				}

				if (fde.EndAddress < pc)
				{
					if (log != null)
						log.WriteLine(prefix + "FDE ends before PC. Continuing...");
					n--;
					continue;
				}

				CallFrameReader.CieRecord cie = parser.ReadAt(fde.CieOffset) as CallFrameReader.CieRecord;
				if (cie == null)
				{
					if (log != null)
						log.WriteLine(string.Format("{0}No CIE at offset {1}.", prefix, fde.CieOffset));
					n--;
					continue;
				}

				if (log != null)
				{
					log.WriteLine(string.Format("{0}Got CIE at offset {1}.", prefix, fde.CieOffset));
					cie.Dump(log, prefix + "\t");
				}

				// The row gives the CFA as a register plus an offset at pc.
				CallFrameReader.CfiRow state = CallFrameReader.ComputeRow(Disassembler, cie, fde, Image.IsBigEndian, pc);
				if (state.Cfa == null)
					return null;

				if (log != null)
					log.WriteLine(string.Format("{0}CFI row for 0x{1:x8}: {2}", prefix, pc, state));

				// For a CFA of r13+8, offset 8 is added and then an r13 piece, making the location
				// complete.
				if (state.Cfa.Offset != 0)
					result.AddOffset(state.Cfa.Offset);

				result.AddPiece(new DebugFrame.LocationPiece.ExpressionPiece(state.Cfa.Register));
				result.SetKind(DebugFrame.LocationBuilder.LocationKind.Complete);
				break;
			}
		}

		DebugFrame final = result.Build();
		if (log != null)
			log.WriteLine(string.Format("{0}Final location for {1} @0x{2:x8}: {3}", prefix, variableName, pc, final));

		if (final != null & hasExtraFlags)
			final.IsFrameRelative = true;
		return final;
	}
}

public class RangeListReader : RangeReaderBase
{
	public RangeListReader(ElfBase.ElfSectionStream stream0)
	{
		Stream = stream0;
	}

	public override IEnumerable<RangeEntry> ReadRanges(CompilationUnit.CompileUnitHeader m1, long pos)
	{
		List<RangeEntry> result = new List<RangeEntry>();

		// Entry size depends on whether addresses are wider than 4 bytes.
		int entryLength = RangeEntry.GetPackedSize(m1.AddressSize > 4);
		byte[] entryBuffer = new byte[entryLength];

		// Reading starts at the caller's position, and the base address starts at zero for each
		// list.
		Stream.Position = pos;

		ulong baseOffset = 0;

		while (!Stream.IsAtEnd)
		{
			// A short read throws, reporting the stream position.
			if (Stream.Read(entryBuffer, 0, entryBuffer.Length) != entryBuffer.Length)
				throw new Exception("Failed to read ranges stream at offset " + Stream.Position);
			RangeEntry entry = new RangeEntry(entryBuffer, 0, entryLength);

			// A base-address entry's End becomes the base added to later entries: base 0x8000
			// turns 0x10-0x20 into 0x8010-0x8020. Reaching the stream end without an end marker
			// returns the entries collected so far.
			if (entry.IsBaseEncoding)
				baseOffset = entry.End;
			else if (entry.IsLast)
				break;
			else
			{
				entry.Start += baseOffset;
				entry.End += baseOffset;
				result.Add(entry);
			}
		}

		return result.ToArray();
	}
}
