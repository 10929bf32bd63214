/*
 * Builds the address ranges shown around a trace buffer: the ELF sections sharing its memory, the
 * trace buffer itself, an optional runtime-changes area at its end and an optional symbol marker.
 * When a memory in the MCU's memory map contains the buffer start, that memory decides which
 * sections are listed. Otherwise nearby sections are grouped by address gaps. Failures during
 * construction are stored in Error instead of being thrown.
 */
using System;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Controls
{
	public class TracingMemoryLayout
	{
		public struct Range
		{
			/// <summary>
			/// End is exclusive: a range at 0x100 of size 0x20 has End 0x120.
			/// </summary>
			public ulong Start, End;
			public string Name;
			public RangeKind Kind;
			public Range(ulong start, ulong size, string name, RangeKind kind)
			{
				Start = start;
				End = start + size;
				Name = name;
				Kind = kind;
			}

			public ulong Size { get { return End - Start; } }
			public override string ToString()
			{
				return string.Format("{0} (0x{1:x8}-{2:x8})", Name, Start, End);
			}
		}

		public Range TotalExtents;
		public Range[] Ranges;

		public string MovedSymbolName;
		public ulong OldMovedSymbolAddress;
		public ulong NewMovedSymbolAddress;

		public StatusReport Error { get; }

		public TracingMemoryLayout(Exception ex)
		{
			Error = new StatusReport(ex);
		}

		public TracingMemoryLayout(ElfFile elf, AddressRange2 loc, LoadedBSP.ConfiguredMCU mcu, int dynamicMemorySize)
		{
			try
			{
				var enclosingMemory = mcu?.ExpandedMCU?.GetEffectiveMemoryMap()?.Memories?.FirstOrDefault(m => m.ContainsAddress(loc.Start));

				var ranges = new System.Collections.Generic.List<Range>();
				var sections = elf.Sections.OrderBy(s => s.Header.SHAddr).ToArray();

				if (enclosingMemory != null)
				{
					TotalExtents = new Range(enclosingMemory.Address, enclosingMemory.Size, enclosingMemory.Name, RangeKind.Memory);
					ranges.AddRange(sections.Where(s => enclosingMemory.ContainsAddress(s.Header.SHAddr)).Select(s => new Range(s.Header.SHAddr, s.Header.SHSize, s.Name, RangeKind.NormalSection)));
				}
				else
				{
					// Sections belong to one cluster while the gap between one's end and the next
					// one's start is at most SectionGapBytes.
					var SectionGapBytes = new AdditionalAreaPlacement.AfterSection().SectionGap;

					int iStart = 0;

					for (; iStart < sections.Length; iStart++)
						if (sections[iStart].ContainsAddress(loc.Start))
							break;

					// If no section contains the buffer start, the highest section whose end plus
					// the gap exceeds it is used as the starting point.
					if (iStart >= sections.Length)
						for (int i = sections.Length - 1; i >= 0; i--)
							if (sections[i].EndOffset + (uint)SectionGapBytes > loc.Start)
							{
								iStart = i;
								break;
							}

					if (iStart < sections.Length)
					{
						// Walks back, then forward, until a gap larger than SectionGapBytes. Then
						// s and iStart bound the cluster, with iStart exclusive.
						for (; iStart > 0; iStart--)
							if ((long)(sections[iStart].Header.SHAddr - sections[iStart - 1].EndOffset) > SectionGapBytes)
								break;
						var s = iStart;

						iStart++;
						while (iStart < sections.Length)
							if ((long)(sections[iStart].Header.SHAddr - sections[iStart - 1].EndOffset) > SectionGapBytes)
								break;
							else
								iStart++;

						ranges.AddRange(sections.Skip(s).Take(iStart - s).Select(rs => new Range(rs.Header.SHAddr, rs.Header.SHSize, rs.Name, RangeKind.NormalSection)));
					}
				}

				// The last dynamicMemorySize bytes go to the runtime-changes area. For example,
				// size 0x1000 with 0x100 dynamic gives a 0xF00-byte trace buffer followed by 0x100
				// bytes at Start+0xF00.
				ranges.Add(new Range(loc.Start, (uint)((int)loc.Size - dynamicMemorySize), "Trace buffer", RangeKind.TraceData));
				if (dynamicMemorySize > 0)
				{
					ranges.Add(new Range(loc.Start + loc.Size - (uint)dynamicMemorySize, (uint)dynamicMemorySize, "Runtime changes", RangeKind.DynamicArea));
				}

				ranges.Sort((x, y) => x.Start.CompareTo(y.Start));

				// The symbol marker is added after sorting, so it is the last element.
				if (loc.Info.Name != null)
					ranges.Add(new Range(loc.Info.Address, 0, loc.Info.Name, RangeKind.Symbol));

				Ranges = ranges.ToArray();
				// TotalExtents is still zero-sized when no memory was matched. It then spans from
				// the first range's start to the last element's end.
				if (TotalExtents.End == TotalExtents.Start && Ranges.Length > 0)
					TotalExtents = new Range(Ranges[0].Start, Ranges[Ranges.Length - 1].End - Ranges[0].Start, null, RangeKind.Memory);
			}
			catch (Exception ex)
			{
				Error = new StatusReport(ex);
			}
		}

		public enum RangeKind
		{
			Memory,
			NormalSection,
			TraceData,
			DynamicArea,
			Symbol,
		}
	}
}
