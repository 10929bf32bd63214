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
	const byte DW_OP_call_frame_cfa = 0x9c;

	readonly DwarfReader Image;
	readonly CompilationUnit Unit;
	readonly FdeIndex FDEList;
	readonly LocationReaderFactory Disassembler;
	readonly DebugInfo.DieTree _cu;
	LocationListSection _locationLists;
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

		_cu = unit.r1(image);
		DebugInfo.DieRecord t = _cu.c(function_nx, true) ?? throw new Exception("Failed to load function record");
		// When the caller already knows the frame, the function-kind check and the frame-base
		// lookup are skipped.
		if (frameKnown)
			return;
		if (!CompilationUnit.t1(t.p))
			throw new Exception(functionName + " is not a function");

		byte[] frameLoc = t.b(DwarfConstants.dwarf_attribute.DW_AT_frame_base);
		// A frame base of just DW_OP_call_frame_cfa means variables are CFA-relative, so no
		// frame-base program has to be kept.
		if (frameLoc != null && frameLoc.Length == 1 && frameLoc[0] == DW_OP_call_frame_cfa)
			_frameKnown = true;
		else
			_dwarf_frame = frameLoc;
	}

	[Flags]
	public enum ResolveFlags
	{
		None = 0,
		AllowFallback = 0x1,
	}

	/// <summary>
	/// Gets the final location (takes locations lists into account).
	/// </summary>
	public DebugFrame GetVariableLocation(CompilationUnit.Function2 v, ulong pc = 0, ResolveFlags flags = ResolveFlags.None, System.IO.StreamWriter log = null, string prefix = "")
	{
		if (v.f)
			throw new Exception(v.h1 + " is not a variable");
		return ResolveLocation(v.x, v.h1, pc, flags, log, prefix);
	}

	/// <summary>
	/// Gets the final location (takes locations lists into account)
	/// </summary>
	/// <param name="log">Optional writer for tracing</param>
	/// <param name="pc">PC to use for resolving the location list</param>
	public DebugFrame ResolveLocation(int variableDIE, string variableName, ulong pc = 0, ResolveFlags flags = ResolveFlags.None, System.IO.StreamWriter log = null, string prefix = "")
	{
		DebugInfo.DieRecord die = _cu.c(variableDIE, true);
		DwarfExpression locator = null;

		DebugInfo.DieAttributes.AttributeValue location = die.c.GetOrDefault(DwarfConstants.dwarf_attribute.DW_AT_location);
		if (location is DebugInfo.DieAttributes.AttributeValue.DwarfAttribute locationList)
		{
			long offset = (long)locationList.c_2_2_2();

			if (log != null)
				log.WriteLine(string.Format("{0}{1}::{2} has a location list at 0x{3:x}", prefix, _functionName, variableName, offset));

			// The location-list section is loaded once and cached; DWARF 5 units use a different
			// list format.
			if(_locationLists == null)
				_locationLists = Disassembler.j(Image, Unit.p1.b, _cu.f.v >= 5);
			// With no location-list section, a variable described by a list has no resolvable
			// location.
			if (_locationLists == null)
				return null;

			LocationListEntry[] lists = _locationLists.a_2(offset, Unit.p1.i, true);
			LocationListEntry current = default(LocationListEntry), overlapping = default(LocationListEntry), equal = default(LocationListEntry), toAll = default(LocationListEntry);

			foreach (LocationListEntry list in lists.EnsureNotNull())
			{
				if (log != null)
				{
					log.WriteLine(string.Format("{0}\t[location list entry for 0x{1:x8}-0x{2:x8} <{3}-byte program>]", prefix, list.c, list.i, list.b));
					Disassembler.m(list.h, Unit.p1, ((ElfBase)Image).IsBigEndian).k(log, prefix + "\t\t");
				}

				if (list.d(pc))
				{
					if (current.h == null)
					{
						current = list;
						// With a log the loop keeps going only to print the remaining entries;
						// without one the first match ends the search.
						if (null != log)
						{
							log.WriteLine(string.Format("{0}\t=== result@0x{1:x8}: {2} ===", prefix, pc, locator));
							log.WriteLine(prefix + "Showing the remaining entries for debuging purposes");
						}
						else
							break;
					}
				}

				// An entry ending exactly at the PC still counts, because a return address can
				// point one past the range that held the call.
				if (list.i == pc)
					equal = list;

				if (list.f)
					toAll = list;
				else if (overlapping.h == null || list.c < overlapping.c || (list.c == overlapping.c && list.i > overlapping.i))
					overlapping = list;
			}

			// Preference order: an entry whose range contains the PC, then one whose end equals
			// the PC, then one flagged to apply everywhere; the widest-overlapping entry is used
			// only with AllowFallback.
			byte[] program = current.h ?? equal.h ?? toAll.h;
			if(program == null && flags.HasFlag(ResolveFlags.AllowFallback))
				program = overlapping.h;

			if (program != null)
			{
				if (log != null)
					log.WriteLine(prefix + "Running a DWARF program...");
				locator = Disassembler.m(program, Unit.p1, ((ElfBase)Image).IsBigEndian).d();
			}
		}
		else if (location is DebugInfo.DieAttributes.AttributeValue.SingleLocationAttribute locationProgram)
		{
			if (log != null)
			{
				log.WriteLine(prefix + _functionName + "::" + variableName + " has a single location program:");
				Disassembler.m(locationProgram.e, Unit.p1, ((ElfBase)Image).IsBigEndian).k(log, prefix + "\t");
			}

			locator = Disassembler.m(locationProgram.e, Unit.p1, ((ElfBase)Image).IsBigEndian).d();
		}

		DebugFrame.LocationBuilder result = new DebugFrame.LocationBuilder();
		// Only expressions that can be translated into a static location are accepted; anything
		// else yields null.
		if (!((locator as DwarfExpression.TranslatableExpression)?.b_2_2_2_2(result) ?? false))
			return null;

		if (log != null)
			log.WriteLine(string.Format("{0}DWARF location expression translated to {1}", prefix, result));

		bool hasExtraFlags = false;
		// A frame-base-relative result is rebased either onto the CFA or onto the function's own
		// frame-base program; with neither available the variable cannot be placed.
		if (result.a == DebugFrame.LocationBuilder.LocationKind.b)
		{
			hasExtraFlags = true;
			if (_frameKnown)
				result.k(DebugFrame.LocationBuilder.LocationKind.a);
			else if (_dwarf_frame != null)
			{
				result.k(DebugFrame.LocationBuilder.LocationKind.c);
				if (((Disassembler.m(_dwarf_frame, Unit.p1, ((ElfBase)Image).IsBigEndian).d()) as DwarfExpression.TranslatableExpression)?.b_2_2_2_2(result) != true)
					return null;
			}
			else
				return null;

			if (log != null)
				log.WriteLine(string.Format("{0}Resolved frame base. New location: {1}", prefix, result));
		}

		if (result.a == DebugFrame.LocationBuilder.LocationKind.a)
		{
			if (log != null)
				log.WriteLine(string.Format("{0}Resolving CFA @0x{1:x8}...", prefix, pc));
			ElfBase.ElfSectionStream section = Image.OpenSectionStream(".debug_frame", false);
			if (section == null)
				return null;
			CallFrameReader parser = new CallFrameReader(Disassembler, section, Unit.p1.b, ((ElfBase)Image).IsBigEndian);
			int n = FDEList?.u1?.BinarySearchForLowerBound(pc, (v, v2) => v.b.CompareTo(v2)) ?? -1;
			// The lower-bound search may land before the last FDE starting at or below the PC, so
			// step forward to the closest one.
			while (n >= 0 && n < FDEList.u1.Length - 1 && FDEList.u1[n + 1].b <= pc)
				n++;
			// Walk backwards through FDEs until one covers the PC; an FDE that starts past the PC
			// ends the search.
			while (n >= 0 && n < FDEList.u1.Length)
			{
				FdeEntry entry = FDEList.u1[n];
				if (entry.b > pc)
				{
					if (log != null)
						log.WriteLine(string.Format("{0}FDE for 0x{1:x8} exceeds PC. Stopping.", prefix, entry.b));
					return null;
				}
				CallFrameReader.FdeRecord fde = parser.f(entry.c) as CallFrameReader.FdeRecord;
				if (((CallFrameReader.FdeDetails)fde)?.b == null)
				{
					if (log != null)
						log.WriteLine(string.Format("{0}FDE for 0x{1:x8} is empty", prefix, entry.b));
					return null;
				}

				if (log != null)
				{
					log.WriteLine(string.Format("{0}Loaded FDE for 0x{1:x8} from offset {2}", prefix, entry.b, entry.c));
					fde.d_2_2_2(log, prefix + "\t");
				}

				// This FDE ends before the PC, so an earlier, longer FDE may still cover it.
				if (fde.f < pc)
				{
					if (log != null)
						log.WriteLine(prefix + "FDE ends before PC. Continuing...");
					n--;
					continue;
				}

				CallFrameReader.CieRecord cie = parser.f(fde.c) as CallFrameReader.CieRecord;
				if (cie == null)
				{
					if (log != null)
						log.WriteLine(string.Format("{0}No CIE at offset {1}.", prefix, fde.c));
					n--;
					continue;
				}

				if (log != null)
				{
					log.WriteLine(string.Format("{0}Got CIE at offset {1}.", prefix, fde.c));
					cie.d_2_2_2(log, prefix + "\t");
				}

				CallFrameReader.CfiRow state = CallFrameReader.l(Disassembler, cie, fde, ((ElfBase)Image).IsBigEndian, pc);
				if (state.a == null)
					return null;

				if (log != null)
					log.WriteLine(string.Format("{0}CFI row for 0x{1:x8}: {2}", prefix, pc, state));

				// A non-zero offset from the CFI row is applied before the CFA register expression
				// is appended.
				if (state.a.b != 0)
					result.h(state.a.b);

				result.b(new DebugFrame.LocationPiece.ExpressionPiece(state.a.a));
				result.k(DebugFrame.LocationBuilder.LocationKind.c);
				break;
			}
		}

		DebugFrame final = result.j();
		if (log != null)
			log.WriteLine(string.Format("{0}Final location for {1} @0x{2:x8}: {3}", prefix, variableName, pc, final));

		// Marks results that went through the frame base so callers can tell them apart from
		// directly addressed ones.
		if (final != null & hasExtraFlags)
			final.g = true;
		return final;
	}
}

public class RangeListReader : RangeReaderBase
{
	public RangeListReader(ElfBase.ElfSectionStream stream0)
	{
		a = stream0;
	}

	public IEnumerable<RangeEntry> ReadRanges(CompilationUnit.CompileUnitHeader m1, long pos)
	{
		List<RangeEntry> result = new List<RangeEntry>();

		// The entry size depends on the header field tested here, which selects wider address
		// fields above 4.
		int entryLength = RangeEntry.g(m1.b > 4);
		byte[] entryBuffer = new byte[entryLength];

		a.Position = pos;

		ulong baseOffset = 0;

		// Reads entries until the stream ends or an end-of-list entry is met.
		while (!a.IsAtEnd)
		{
			if (a.Read(entryBuffer, 0, entryBuffer.Length) != entryBuffer.Length)
				throw new Exception("Failed to read ranges stream at offset " + a.Position);
			RangeEntry entry = new RangeEntry(entryBuffer, 0, entryLength);

			// A base-address entry changes the offset added to every later entry instead of adding
			// a range itself.
			if (entry.k)
				baseOffset = entry.f;
			else if (entry.b)
				break;
			else
			{
				// Both range bounds are relative to the current base; for example, a base of
				// 0x1000 turns 0x10–0x20 into 0x1010–0x1020.
				entry.i += baseOffset;
				entry.f += baseOffset;
				result.Add(entry);
			}
		}

		return result.ToArray();
	}
}
