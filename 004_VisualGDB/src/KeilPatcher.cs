/*
 * Detects and rewrites DWARF address-range lists in 32-bit ELF files. CollectKeilFixups reads
 * every compilation unit through a DwarfReader. For each unit, RangeCollector gathers the ranges
 * passed to AddRange, and RangeCollectingVisitor merges them and compares them with the stored
 * list that the unit's attribute points to. One KeilFixup is recorded per unit with a DW_AT_ranges
 * attribute. PatchDebugRanges then repoints each attribute in .debug_info and writes a new
 * .debug_ranges that holds only the reconstructed lists, laid out in the order the fixups arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using static System.FormattableString;
using DW_AT = ZalmeZa.ELFParser.DwarfConstants.dwarf_attribute;

class KeilPatcher
{
	static void Log(string s)
	{
		Diagnostics2.Log.Info(s);
	}

	public static KeilFixup[] CollectKeilFixups(string elfPath)
	{
		using (var elf = new DwarfReader(elfPath, null, null, false))
		{
			if (elf.Is64Bit)
			{
				Log($"{elfPath}: fixing 64-bit ELF files is not supported");
				return new KeilFixup[0];
			}


			var callbacks = new RangeCollectingVisitor(elf, elfPath);

			elf.LoadUnits(FileFlags.None, callbacks);
			// Fixups are returned only when at least one stored list differs and no unit was
			// skipped, since PatchDebugRanges replaces the whole range section and a skipped
			// unit's list would have no place in it; otherwise null.
			if (callbacks.MismatchCount > 0 && callbacks.SkippedUnits == 0)
				return callbacks.patches.ToArray();

			return null;
		}
	}

	/// <summary>
	/// Walks back from the entry before i until the previous list's terminator and returns true if
	/// a base-address entry comes first. Index 0, or an index right after a terminator, gives
	/// false.
	/// </summary>
	private static bool IsUnknownEncoding(RangeEntry[] ranges, int i)
	{
		for (int j = i - 1; j >= 0; j--)
		{
			if (ranges[j].IsLast)
				break;
			else if (ranges[j].IsBaseEncoding)
				return true;
		}
		return false;
	}

	public static void PatchDebugRanges(ElfFile elf, KeilFixup[] corruptRanges)
	{
		var rangeSection = elf.Sections.FirstOrDefault(x => x.Name == ".debug_ranges") ?? throw new Exception("Missing .debug_ranges");
		var infoSection = elf.Sections.FirstOrDefault(x => x.Name == ".debug_info") ?? throw new Exception("Missing .debug_info");
		var correctRanges = new List<RangeEntry>();

		bool is64bit = elf.FileHeader.Is64Bit;
		int packedRangeSize = RangeEntry.GetPackedSize(is64bit);
		foreach (var p in corruptRanges)
		{
			// Patching stops if the 4-byte value in .debug_info differs from the one recorded
			// during collection, so only the attribute that was read gets overwritten.
			if (BitConverter.ToUInt32(infoSection.Data, p.offset) != p.originalValue)
				throw new Exception(Invariant($"Could not patch DWARF attribute at offset 0x{p.offset:x}"));
			// Points the attribute at where this list starts in the rebuilt section. For example,
			// if entries pack to 8 bytes and the first fixup held 2 ranges, it takes 3 entries
			// with its terminator, so the second fixup gets offset 24.
			BitConverter.GetBytes((UInt32)(correctRanges.Count * packedRangeSize)).CopyTo(infoSection.Data, p.offset);
			correctRanges.AddRange(p.ranges);
			correctRanges.Add(RangeEntry.Last);
		}

		// The old section contents are discarded, so only the reconstructed lists remain.
		rangeSection.Data = new byte[correctRanges.Count * packedRangeSize];
		int offset = 0;
		foreach (var r in correctRanges)
			r.Pack(rangeSection.Data, ref offset, is64bit);
	}

	class RangeCollectingVisitor : BuildProgress
	{
		public int MismatchCount = 0;
		public int SkippedUnits = 0;
		DwarfReader elf;
		readonly string elfPath;

		readonly RangeEntry[] allRanges;

		ElfBase.SectionInfo addressInfo;
		int addressSize;
		public List<KeilFixup> patches = new List<KeilFixup>();

		public RangeCollectingVisitor(DwarfReader elf, string elfPath)
		{
			this.elf = elf;
			this.elfPath = elfPath;
			// Stored range entries are read once, together with the address size that turns
			// attribute values into indexes.
			allRanges = elf.GetAddressRanges(out addressInfo, out addressSize);
		}

		public Collector CreateCollector(DebugInfo tag, int cuIndex, int unitOffset, ref bool doNotDispose)
		{
			return new RangeCollector(this, tag);
		}

		public void ProcessUnit(CompilationUnit unit, RangeCollector collector, DebugInfo.DieAttributes.AttributeValue.DwarfAttribute startTag)
		{
			if (startTag != null)
			{
				var ranges = collector.MergeRanges();
				// The attribute value divided by the address size gives an index into allRanges.
				// The entries from there up to the next terminator, sorted by start, are compared
				// with the merged reconstruction.
				var position = (int)startTag.Value / addressSize;
				var actualRanges = new List<RangeEntry>();
				for (int i = position; i < allRanges.Length && !allRanges[i].IsLast; i++)
				{
					actualRanges.Add(allRanges[i]);
				}
				actualRanges.Sort((a, b) =>
				{
					return a.Start.CompareTo(b.Start);
				});

				// A unit whose list sets a base address before this position is counted as skipped
				// and gets no fixup, which also makes CollectKeilFixups return null.
				if (IsUnknownEncoding(allRanges, position))
				{
					Log($"{elfPath}: TU {unit.Name} references a range with unsupported base encoding. Skipping it.");
					SkippedUnits++;
					return;
				}
				else if (!actualRanges.SequenceEqual(ranges))
				{
					Log($"{elfPath}: TU {unit.Name} has mismatching debug ranges");
					Log($"    stored in ELF file: " + string.Join(", ", actualRanges.ArraySelect(x => Invariant($"[{x}]"))));
					Log($"    reconstructed:      " + string.Join(", ", ranges.ArraySelect(x => Invariant($"[{x}]"))));
					MismatchCount++;
				}
				// A fixup is recorded for every unit with a DW_AT_ranges attribute, whether its
				// list matched or not, because the whole range section is rewritten.
				if (startTag is DebugInfo.DwarfRangeAttribute rangeAttribute && rangeAttribute.attributeType == DW_AT.DW_AT_ranges)
				{
					patches.Add(new KeilFixup() { offset = rangeAttribute.offsetInSectionInBytes, ranges = ranges, originalValue = startTag.Value });
				}
				else
				{
					Log($"{elfPath}: TU {unit.Name} does not have a patchable range attribute. Skipping it.");
					SkippedUnits++;
				}
			}
		}

		public bool OnAttributeError(DebugInfo startTag, Exception ex)
		{
			return false;
		}

		public void OnMessage(string text)
		{
		}
	}

	class RangeCollector : Collector, IDisposable
	{
		RangeCollectingVisitor callbacks;
		DebugInfo tag;
		List<RangeEntry> ranges = new List<RangeEntry>();

		public RangeCollector(RangeCollectingVisitor callbacks, DebugInfo tag)
		{
			this.callbacks = callbacks;
			this.tag = tag;
		}

		public void AddRange(UInt64 start, UInt64 end)
		{
			ranges.Add(new RangeEntry() { Start = start, End = end });
		}

		/// <summary>
		/// Sorts by start and joins ranges that overlap or touch, so 0x100–0x200, 0x180–0x250 and
		/// 0x300–0x310 become 0x100–0x250 and 0x300–0x310. Fewer than two ranges come back
		/// unchanged.
		/// </summary>
		public RangeEntry[] MergeRanges()
		{
			if (ranges.Count < 2)
				return ranges.ToArray();

			ranges.Sort((a, b) =>
			{
				return a.Start.CompareTo(b.Start);
			});

			var mergedRanges = new List<RangeEntry>();
			var current = ranges[0];
			foreach (var r in ranges.Skip(1))
			{
				if (r.Start <= current.End)
					current.End = Math.Max(r.End, current.End);
				else
				{
					mergedRanges.Add(current);
					current = r;
				}
			}
			mergedRanges.Add(current);

			return mergedRanges.ToArray();
		}

		public void Dispose()
		{
		}

		public void Visit(CompilationUnit unit, DebugInfo.DieAttributes.AttributeValue.DwarfAttribute startTag)
		{
			callbacks.ProcessUnit(unit, this, startTag);
		}
	}

	/// <summary>
	/// offset is the byte position of the 32-bit range attribute in .debug_info, originalValue is
	/// its value when read, and ranges is the merged list to write for it.
	/// </summary>
	public struct KeilFixup
	{
		public int offset;
		public UInt64 originalValue;
		public RangeEntry[] ranges;
	}
}
