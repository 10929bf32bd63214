/*
 * Rewrites an ELF file in place. Sections whose address lies inside a segment but whose file data
 * does not are moved to the segment's load address, and KeilPatcher then repairs the debug ranges.
 * The file is saved only if either step changed something.
 */
using System;
using System.Windows;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using VisualGDBExtensibility;

static class SectionFixer
{
	static bool addressRangeContains(UInt64 addr, UInt64 size, UInt64 rangestart, UInt64 rangesize)
	{
		return addr >= rangestart && addr + size <= rangestart + rangesize;
	}

	public static void FixKeilSections(string path)
	{
		var elf = new ElfFile(path, null);
		int patchesApplied = 0;

		foreach (var segment in (elf.ProgramHeaders?.Segments).EnsureNotNull())
			foreach (var section in elf.Sections)
			{
				if (section.Header.IsAllocated &&
					section.Header.HasContents &&
					addressRangeContains(section.Header.SHAddr, section.Header.SHSize, segment.VirtualAddress, segment.FileSize) &&
					!addressRangeContains(section.Header.SHOffset, section.Header.SHSize, segment.Offset, segment.FileSize))
				{
					// Maps the run address to the load address. For example, a section at
					// 0x20000010 in a segment at virtual 0x20000000 and physical 0x08004000 gets
					// 0x08004010.
					section.NewAddress = section.Header.SHAddr - segment.VirtualAddress + segment.PhysicalAddress;
					patchesApplied++;
				}
			}

		bool modified = false;
		if (patchesApplied > 0)
		{
			foreach (var section in elf.Sections)
				section.Segment = null;

			Diagnostics2.Log.Info($"Found {patchesApplied} Keil-style section(s) in {path} that will not be loaded by GDB. Rebuilding the program table...");
			modified = true;
		}

		// Range errors are only logged, so section relocations are still saved.
		try
		{
			var corruptions = KeilPatcher.CollectKeilFixups(path);
			if (!corruptions.IsNullOrEmpty())
			{
				KeilPatcher.PatchDebugRanges(elf, corruptions);
				modified = true;
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to fix Keil-specific errors in " + path);
		}

		if (modified)
		{
			elf.Save(null);
		}
	}
}
