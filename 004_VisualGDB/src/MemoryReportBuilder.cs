/*
 * Builds a memory-usage report for an ELF image by sorting its allocated sections into memory
 * regions and charging each section to the region that holds it. CollectSections classifies
 * sections as RAM, flash or other from the MCU's address ranges, or falls back to the image's own
 * expanded main sections when those ranges are unknown. BuildMemoryReport fills a
 * MemoryReportCollector with the caller's memories; if there are none, it guesses one FLASH and
 * one RAM region from the section spans and marks the report as guessed. Each section is then
 * attached by run address, and also by load address when that differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBExpressions;
using static VisualGDB.Embedded.MemoryExplorer;

public class MemoryReportBuilder
{
    /// <summary>
    /// With MCU ranges known, each allocated section is tested against RAM first, then flash, as
    /// half-open ranges; e.g. RAMBase 0x20000000 with RAMSize 0x20000 covers 0x20000000 up to but
    /// not including 0x20020000. Sizes are widened to ulong before the add, so a range ending at
    /// the top of the 32-bit space does not wrap.
    /// </summary>
    public static List<ElfBase.ImageSection> CollectSections(ElfBase file, LoadedBSP.LoadedMCU mcu = null)
    {
        if (mcu?.ExpandedMCU == null || mcu.ExpandedMCU.FLASHBase == UInt32.MaxValue || mcu.ExpandedMCU.RAMBase == UInt32.MaxValue)
            return file.GetExpandedSections(MainCodeSectionName, MainInitializedDataSectionName, MainZeroDataSectionName);

        var result = new List<ElfBase.ImageSection>();
        foreach (var section in file.Sections)
        {
            if (!section.IsAllocated)
                continue;
            ElfBase.ImageSection.SectionKind sectionType;

            if (section.Address >= mcu.ExpandedMCU.RAMBase && section.Address < mcu.ExpandedMCU.RAMBase + (ulong)mcu.ExpandedMCU.RAMSize)
                sectionType = ElfBase.ImageSection.SectionKind.Ram;
            else if (section.Address >= mcu.ExpandedMCU.FLASHBase && section.Address < mcu.ExpandedMCU.FLASHBase + (ulong)mcu.ExpandedMCU.FLASHSize)
                sectionType = ElfBase.ImageSection.SectionKind.Flash;
            else
                sectionType = ElfBase.ImageSection.SectionKind.Other2;

            result.Add(new ElfBase.ImageSection(section, sectionType));
        }
        return result;
    }

    public static MemoryUtilizationReport BuildMemoryReport(string fileName, LoadedBSP.LoadedMCU mcu, MCUMemory[] customMemories)
    {
        if (!File.Exists(fileName))
            throw new IOException(fileName + " does not exist!");

        var mgr = new MemoryReportCollector();
        List<ElfBase.ImageSection> sections;
        // The ELF file is closed as soon as the section list is built; later steps use only that
        // list.
        using (ElfBase f = new ElfBase(fileName, null, null))
            sections = CollectSections(f, mcu);

        foreach (var mem in customMemories.EnsureNotNull())
            mgr.AddMcuMemory(mem);

        if (mgr.IsEmpty)
        {
            var ram = new AddressRange();
            var flash = new AddressRange();
            foreach (var section in sections)
            {
                switch (section.MemoryType)
                {
                    // A RAM section loaded from elsewhere also widens the flash range through its
                    // load address. A section with no load address, or loaded where it runs,
                    // adds nothing to flash.
                    case ElfBase.ImageSection.SectionKind.Ram:
                        ram.IncludeSection(section);
                        if (section.LoadAddress != section.Address)
                            flash.IncludeSection(section, true);
                        break;
                    case ElfBase.ImageSection.SectionKind.Flash:
                    case ElfBase.ImageSection.SectionKind.Other2:
                        flash.IncludeSection(section);
                        break;
                }
            }

            // Known MCU sizes replace the guessed spans but keep the guessed start. E.g. flash
            // sections at 0x08000000 (0x400 bytes) and 0x08001000 (0x200 bytes) give a 0x1200-byte
            // range, which a FLASHSize of 0x10000 widens to end at 0x08010000.
            if (mcu?.ExpandedMCU != null)
            {
                if (mcu.ExpandedMCU.FLASHSize != 0)
                    flash.SetSize(mcu.ExpandedMCU.FLASHSize);
                if (mcu.ExpandedMCU.RAMSize != 0)
                    ram.SetSize(mcu.ExpandedMCU.RAMSize);
            }

            mgr.AddRegion("FLASH", flash.Start, flash.Size, false);
            mgr.AddRegion("RAM", ram.Start, ram.Size, false);

            mgr.ContainsGuessedAddresses = true;
        }

        foreach (var section in sections)
        {
            // Sections with no absolute address cannot be placed in any region and are left out of
            // the report.
            if (section.AbsoluteAddress == null)
                continue;

            var exactMatchEntry = mgr.FindOrCreateMemory(section.Address);

            if (exactMatchEntry != null)
                exactMatchEntry.Utilization.AttachSection(section, false);

            // A section copied at startup, such as initialized data, is charged twice: once where
            // it runs and once, flagged as the load copy, where it is stored.
            if (section.LoadAddress.HasValue && (section.LoadAddress.Value != section.Address))
            {
                var exactMatchLoadEntry = mgr.FindOrCreateMemory(section.LoadAddress.Value);
                if (exactMatchLoadEntry != null)
                    exactMatchLoadEntry.Utilization.AttachSection(section, true);
            }
        }

        return mgr.ToReport();
    }

    /// <summary>
    /// Wraps one report entry and tests addresses against its half-open range from BaseAddress to
    /// BaseAddress plus Total.
    /// </summary>
    class MemoryRegionMatcher
    {
        public MemoryUtilizationReport.MemoryUtilization Utilization;

        public MemoryRegionMatcher(MemoryUtilizationReport.MemoryUtilization actualData)
        {
            Utilization = actualData;
        }

        public bool ContainsAddress(ulong address)
        {
            return (address >= Utilization.Extension.BaseAddress) && (address < Utilization.Extension.BaseAddress + Utilization.Total);
        }
    }

    /// <summary>
    /// Collects regions in insertion order; the report lists them in that same order.
    /// </summary>
    class MemoryReportCollector
    {
        readonly List<MemoryRegionMatcher> _Memories = new List<MemoryRegionMatcher>();
        public bool ContainsGuessedAddresses;
        MemoryRegionMatcher _UnknownMemory;

        public void AddMcuMemory(MCUMemory mem)
        {
            AddRegion(mem.Name, mem.Address, mem.Size, mem.Flags.HasFlag(MCUMemoryFlags.HideInMemoryExplorer));
        }

        public void AddRegion(string name, ulong baseAddress, ulong size, bool isNonNormal = false)
        {
            var wrapper = new MemoryRegionMatcher(new MemoryUtilizationReport.MemoryUtilization()
            {
                MemoryName = name,
                Total = size,
                HideFromNormalView = isNonNormal,
                Extension = new MemoryUtilizationReport.MemoryUtilization.ExtensionRecord() { BaseAddress = baseAddress }
            });

            _Memories.Add(wrapper);
        }

        public bool IsEmpty => _Memories.Count == 0;

        public MemoryUtilizationReport ToReport()
        {
            return new MemoryUtilizationReport() { ContainsGuessedMemoryAddresses = ContainsGuessedAddresses, Memories = _Memories.Select(m => m.Utilization).ToArray() };
        }

        public MemoryRegionMatcher FindOrCreateMemory(ulong address)
        {
            // When regions overlap, the earliest added region that contains the address wins.
            var result = _Memories.FirstOrDefault(m => m.ContainsAddress(address));
            if (result != null)
                return result;

            // Addresses outside every region share a single lazily created "Unknown" entry. Its
            // empty range contains no address, so later lookups pass over it.
            if (_UnknownMemory == null)
                _Memories.Add(_UnknownMemory = new MemoryRegionMatcher(new MemoryUtilizationReport.MemoryUtilization() { MemoryName = "Unknown", Extension = new MemoryUtilizationReport.MemoryUtilization.ExtensionRecord() }));
            return _UnknownMemory;
        }
    }

    /// <summary>
    /// Tracks the span covered by the sections fed to it; Start equal to End means nothing has been
    /// included yet, which is also the default state.
    /// </summary>
    struct AddressRange
    {
        public ulong Start, End;
        public ulong Size => End - Start;

        public void IncludeSection(ElfBase.ImageSection section, bool loadView = false)
        {
            ulong? address = loadView ? section.LoadAddress : section.Address;
            if (address == null)
                return;

            // The span of a section runs from its chosen address for BaseSize bytes.
            ulong addr = address.Value, end = addr + section.BaseSize;

            if (Start == End)
            {
                Start = addr;
                End = end;
            }
            else
            {
                Start = Math.Min(Start, address.Value);
                End = Math.Max(End, end);
            }
        }

        /// <summary>
        /// Resizes the range from its current Start, discarding the End computed from sections.
        /// </summary>
        public void SetSize(int flashSize)
        {
            End = Start + (uint)flashSize;
        }
    }
}
