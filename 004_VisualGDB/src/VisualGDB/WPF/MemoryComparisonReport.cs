using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.Legacy;

namespace VisualGDB.WPF
{
	/// <summary>
	/// The result of comparing the loadable sections of the project's ELF file with the memory of
	/// the device (the GDB session window's Verify Memory): each section's bytes as the file holds
	/// them and as the target returned them, and the runs of bytes that differ.
	/// </summary>
	public class MemoryComparisonReport
	{
		/// <summary>
		/// How many bytes are read from the target with one command.
		/// </summary>
		const int ReadChunkSize = 4096;

		public struct ByteRecord
		{
			public byte ExpectedValue;
			public byte ActualValue;
			public bool HasExpectedValue;
			public bool HasActualValue;

			public bool IsMismatch => !HasActualValue || ActualValue != ExpectedValue;
		}

		public class Section
		{
			public string Name;
			public ulong Address;
			public ByteRecord[] Data;

			/// <summary>
			/// The end address, exclusive.
			/// </summary>
			public ulong EndAddress => Address + (ulong)Data.Length;
		}

		/// <summary>
		/// A run of adjacent bytes of one section that differ from the file (or could not be read).
		/// </summary>
		public class Mismatch
		{
			public Section Section;
			public ulong Address;
			public int Length;

			public override string ToString() => $"{Section.Name}: 0x{Address:x8} ({Length} bytes)";
		}

		public Section[] Sections { get; }

		public Mismatch[] Mismatches { get; }

		/// <summary>
		/// Reads each section's range from the target; the progress reporter has one task per
		/// section, in the order given.
		/// </summary>
		public MemoryComparisonReport(ElfFile elf, ElfFile.ElfSection[] sections, GdbCompletionHost session, IItemizedProgressReporter reporter)
		{
			var result = new List<Section>();
			var mismatches = new List<Mismatch>();
			foreach (var elfSection in sections)
			{
				var section = new Section { Name = elfSection.Name, Address = elfSection.Header.SHAddr, Data = new ByteRecord[elfSection.Data.Length] };
				for (int i = 0; i < section.Data.Length; i++)
					section.Data[i] = new ByteRecord { ExpectedValue = elfSection.Data[i], HasExpectedValue = true };

				for (int offset = 0; offset < section.Data.Length; offset += ReadChunkSize)
				{
					int size = Math.Min(ReadChunkSize, section.Data.Length - offset);
					reporter?.ReportTaskProgress(offset, section.Data.Length, $"Reading {section.Name} at 0x{section.Address + (ulong)offset:x8}...");
					var actual = session.Session.ReadMemory(section.Address + (ulong)offset, size, out _);
					for (int i = 0; i < size && actual != null && i < actual.Length; i++)
					{
						section.Data[offset + i].ActualValue = actual[i];
						section.Data[offset + i].HasActualValue = true;
					}
				}

				for (int i = 0; i < section.Data.Length; i++)
				{
					if (!section.Data[i].IsMismatch)
						continue;
					int start = i;
					while (i < section.Data.Length && section.Data[i].IsMismatch)
						i++;
					mismatches.Add(new Mismatch { Section = section, Address = section.Address + (ulong)start, Length = i - start });
				}

				result.Add(section);
				reporter?.ReportTaskCompletion(true);
			}

			Sections = result.ToArray();
			Mismatches = mismatches.ToArray();
		}
	}
}
