/*
 * Reads DWARF debug data from an ELF file on top of ElfBase. It exposes the main debug sections,
 * parses compilation units and abbreviation tables, and merges ELF symbols with DWARF units into
 * an FdeIndex. BuildSymbols is the central path: it loads ELF symbols, applies section addresses,
 * loads DWARF units, relocates them when addresses exist, optionally builds a sorted FDE table
 * from .debug_frame, then hands everything plus a RangeListProvider to FdeIndex. SymbolIndex runs
 * BuildSymbols once to offer lookups of source locations by address and by name. Abbreviation
 * tables are cached per offset for the reader's lifetime.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.XPath;
using System.Xml.Serialization;

public class DwarfReader : ElfBase
{
    public readonly DebugSection DebugInfo, DebugAbbrev, DebugStr, DebugLine, DebugLineStr;
    /// <summary>
    /// Holds the same five sections as the public fields, so Dispose and CreateSectionLifetime
    /// handle all of them together.
    /// </summary>
    private readonly DebugSection[] allSections;
    public const string SectionNameDebugInfo = ".debug_info";
    public const string SectionNameDebugRanges = ".debug_ranges";
    public const string SectionNameDebugRnglists = ".debug_rnglists";
    public const string SectionNameDebugFrame = ".debug_frame";
    public const string SectionNameDebugLoc = ".debug_loc";
    public const string SectionNameDebugLoclists = ".debug_loclists";
    /// <summary>
    /// Keyed by offset into .debug_abbrev and never cleared, so each distinct offset is parsed at
    /// most once per reader.
    /// </summary>
    private Dictionary<ulong, AbbreviationTable> abbrevTables = new Dictionary<ulong, AbbreviationTable>();
    public DwarfReader(Stream stream, LoadCallback loadCallback = null, bool ownsStream = true, ElfSection[] sections = null, string path = null, bool flag = false) : base(stream, loadCallback, ownsStream, sections, path)
    {
        // Each section is bound to this reader by name; only .debug_str is created with the third
        // argument set to true.
        this.DebugInfo = new DebugSection(this, ".debug_info", false);
        this.DebugAbbrev = new DebugSection(this, ".debug_abbrev", false);
        this.DebugStr = new DebugSection(this, ".debug_str", true);
        this.DebugLine = new DebugSection(this, ".debug_line", false);
        this.DebugLineStr = new DebugSection(this, ".debug_line_str", false);
        this.allSections = new[] { this.DebugInfo, this.DebugAbbrev, this.DebugStr, this.DebugLine, this.DebugLineStr };
    }
    /// <summary>
    /// The file is opened read-only but with FileShare.ReadWrite, so other processes may keep it
    /// open for writing; ownsStream is true, so this reader owns the stream.
    /// </summary>
    public DwarfReader(string path, LoadCallback loadCallback = null, ElfSection[] sections = null, bool flag = false) : this(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), loadCallback, true, sections, path, flag)
    {
    }
    public RangeEntry[] GetAddressRanges(out SectionInfo section, out int entrySize)
    {
        // The entry size depends on whether the ELF header is 64-bit. With a 50-byte section and a
        // 16-byte entry, the integer division below gives 3 entries and the last 2 bytes are
        // ignored. The result is null when there is no .debug_ranges section (section is then null
        // too) or no data can be read.
        entrySize = RangeEntry.GetPackedSize(base.Header.Is64Bit);
        section = Sections.FirstOrDefault(s => s.Name == DwarfReader.SectionNameDebugRanges);
        byte[] data = section == null ? null : ReadSectionData(section);
        if (null == data)
            return null;
        RangeEntry[] entries = new RangeEntry[(data.Length / entrySize)];
        for (int index = 0; index < entries.Length; index++)
            entries[index] = new RangeEntry(data, index, entrySize);
        return entries;
    }
    public AbbreviationTable GetAbbrevTable(ulong offset)
    {
        AbbreviationTable table;
        if (this.abbrevTables.TryGetValue(offset, out table))
            return table;
        // On a cache miss the table is parsed at the given offset and stored, so later calls with
        // the same offset return the same instance.
        table = AbbreviationTable.Parse(this.DebugAbbrev.Open(true), offset);
        this.abbrevTables[offset] = table;
        return table;
    }
    public DebugInfo[] ReadCompilationUnits()
    {
        ElfSectionStream stream = this.DebugInfo.Open(true);
        // Position is reset to 0 so that parsing starts at the first unit header.
        stream.Position = 0;
        // global:: is needed because the DebugInfo field of this class hides the DebugInfo type
        // inside its members.
        return global::DebugInfo.ReadUnits(stream, base.IsBigEndian);
    }
    public SymbolIndex CreateSymbolIndex()
    {
        // SymbolIndex does all its work in its constructor, so this call runs the full
        // BuildSymbols pipeline.
        return new SymbolIndex(this);
    }
    public override void Dispose()
    {
        ActionDisposable.DisposeAll(allSections);
        base.Dispose();
    }
    public IDisposable CreateSectionLifetime()
    {
        // Locks every debug section; disposing the returned object releases all of those locks at
        // once.
        IDisposable[] lifetimes = this.allSections.ArraySelect((section) => section.Lock());
        return new ActionDisposable(() => ActionDisposable.DisposeAll(lifetimes));
    }
    public SymbolCollection LoadUnits(FileFlags flags, BuildProgress progress = null)
    {
        // The builder is disposed as soon as Build returns, so the collection must not depend on
        // it being alive.
        using (var builder = new SymbolCollection.SymbolCollectionBuilder(this, flags, progress))
            return builder.Build();
    }
    public FdeIndex BuildSymbols(SymbolSource mode, FileFlags flags, ResolverOptions options, LocationReaderFactory locationReaders = null, BuildProgress progress = null)
    {
        ElfSymbol[] elfSymbols = this.LoadSymbols(options, false).ToArray();
        ulong[] addresses = this.ApplySectionAddresses(elfSymbols);
        SectionAddress[] sectionInfos = base.Sections.ArraySelect((section) => new SectionAddress(section));
        int index;
        // Section addresses are overwritten only when ApplySectionAddresses returns an array,
        // which is indexed in the same order as Sections.
        if (addresses != null)
            for (index = 0; index < sectionInfos.Length; index++)
                sectionInfos[index].Address = addresses[index];
        FdeEntry[] fdeEntries = null;
        SymbolCollection symbols = this.LoadUnits(flags, progress);
        // Units are relocated only when section addresses were applied; otherwise their addresses
        // are used as read.
        if (null != addresses)
            FdeIndex.RelocateSymbols(symbols, sectionInfos);
        // The FDE index is built only when the Compressed flag is set, location readers are
        // supplied and at least one unit was loaded; the address size comes from the first unit's
        // header.
        if ((((flags & FileFlags.Compressed)) != 0) && null != locationReaders && !symbols.Symbols.IsNullOrEmpty())
        {
            if (null != progress)
                progress.OnMessage("Computing FDE index...");
            fdeEntries = this.ComputeFdeIndex(locationReaders, symbols.Symbols[0].Header.AddressSize);

        }
        if (progress != null)
            progress.OnMessage("Matching ELF/DWARF symbols...");

        // fdeEntries is still null here whenever the FDE step was skipped or failed.
        var index2 = new FdeIndex(symbols, elfSymbols, mode, base.Header.Machine, sectionInfos, fdeEntries, new RangeListProvider(this));
        if (progress != null)
            progress.OnMessage(string.Format("Built {0} combined symbols", index2.Symbols.Length));
        return index2;
    }
    FdeEntry[] ComputeFdeIndex(LocationReaderFactory factory, int addressSize)
    {
        try
        {
            // Returns null when there is no .debug_frame section. A failure while reading one
            // record ends the loop but keeps the entries read so far. Details that are not
            // FdeRecord, and records starting at address 0, are skipped. A failure outside the
            // loop is reported through the factory and yields null.
            ElfSectionStream stream = OpenSectionStream(DwarfReader.SectionNameDebugFrame, false);
            if ((null == stream))
                return null;
            CallFrameReader frameReader = new CallFrameReader(factory, stream, addressSize, base.IsBigEndian);
            List<FdeEntry> entries = new List<FdeEntry>();
            while (!frameReader.IsAtEnd)
            {
                try
                {
                    CallFrameReader.FdeDetails details = frameReader.ReadNext(false);
                    if ((null == details))
                        break;
                    CallFrameReader.FdeRecord record = (details as CallFrameReader.FdeRecord);
                    if ((null != record && 0UL != record.StartAddress))
                        entries.Add(new FdeEntry(record.StartAddress, record.Offset));
                }
                catch { break; }
            }
            // Entries are ordered by start address regardless of their order in .debug_frame.
            entries.Sort((first, second) => first.StartAddress.CompareTo(second.StartAddress));
            return entries.ToArray();
        }
        catch (Exception ex)
        {
            factory.ReportError(ex, "Failed to compute FDE index");
            return null;
        }
     }
    public IDebugAddressReader CreateAddressReader()
    {
        return new AddressSectionReader(this);
    }
    public class SymbolIndex
    {
        /// <summary>
        /// Both maps keep the last symbol seen for a key, since later entries overwrite earlier
        /// ones.
        /// </summary>
        private readonly Dictionary<ulong, SourceLocation> byAddress = new Dictionary<ulong, SourceLocation>();
        private readonly Dictionary<string, SourceLocation> byName = new Dictionary<string, SourceLocation>();
        public SymbolIndex(DwarfReader reader)
        {
            // The flags passed here do not include Compressed, so no FDE index is computed for
            // this index.
            foreach (var symbol in reader.BuildSymbols(SymbolSource.ElfSymbols, FileFlags.Write | FileFlags.System, ResolverOptions.Default).Symbols)
            {
                ulong address = symbol.Address;
                // 0 and ulong.MaxValue are not used as address keys, so such symbols are found
                // only by name.
                if ((address != 0 && address != ulong.MaxValue))
                    this.byAddress[address] = symbol.Location;
                SourceLocation3 location = symbol.Symbol;
                CompilationUnit.Function2 function = location.Function;
                string name = function.Name;
                if (((object)name) != null)
                    this.byName[name] = symbol.Location;
            }
        }
        /// <summary>
        /// Tries the address first, then the name. Either match counts only if the location has a
        /// file. On a false result, location may still hold an address match that has no file.
        /// </summary>
        public bool TryFindSymbol(ElfSymbol symbol, out SourceLocation location, bool adjustAddress = false)
        {
            ulong address = symbol.Address;
            // adjustAddress applies the same ElfBase.ClearThumbBit mapping used on ARM symbols, so that the
            // lookup key matches.
            if (adjustAddress)
                address = ElfBase.ClearThumbBit(address);
            if ((this.byAddress.TryGetValue(address, out location) && location.HasFile))
                return true;
            if ((symbol.Name != null && this.byName.TryGetValue(symbol.Name, out location) && location.HasFile))
                return true;
            return false;
        }
    }
    class RangeListProvider : IRangeListProvider
    {
        private DwarfReader reader;
        private RangeReaderBase rangesReader, rnglistsReader;
        Dictionary<CompilationUnit, DebugInfo.DieTree> dieTrees;
        public RangeListProvider(DwarfReader reader)
        {
            dieTrees = new Dictionary<CompilationUnit, DebugInfo.DieTree>();
            this.reader = reader;
            ElfSectionStream stream;
            stream = reader.OpenSectionStream(DwarfReader.SectionNameDebugRanges, false);
            // Each range reader is created only when its section exists; otherwise its field stays
            // null.
            if ((null != stream))
                this.rangesReader = new RangeListReader(stream);
            stream = reader.OpenSectionStream(DwarfReader.SectionNameDebugRnglists, false);
            if ((null != stream))
                this.rnglistsReader = new RnglistsReader(stream, this.reader.CreateAddressReader(), reader.IsBigEndian);
        }
        public IEnumerable<RangeEntry> GetRanges(CompilationUnit unit, ulong offset)
        {
            // Units of DWARF version 5 or later read .debug_rnglists; earlier versions read
            // .debug_ranges. If the matching section is absent, an empty sequence is returned.
            RangeReaderBase rangeReader = (((unit.Header.Version >= 5)) ? this.rnglistsReader : this.rangesReader);
            if ((null != rangeReader))
                return rangeReader.ReadRanges(unit.Header, ((long)offset));
            return new RangeEntry[0];
        }
    }
    class AddressSectionReader : IDebugAddressReader
    {
        public AddressSectionReader(DwarfReader reader)
        {
        }
        public ulong ReadAddress(ulong index, byte size)
        {
            throw new NotImplementedException("Reading .debug_addr sections is not implemented");
        }
    }
}
public static class ByteSwap
{
    /// <summary>
    /// Reverses count bytes in place only when reverse is true. With count 4, bytes 01 02 03 04
    /// become 04 03 02 01, which converts one 4-byte field between byte orders.
    /// </summary>
    public static void ConditionalReverse(bool reverse, byte[] data, int offset, int count)
    {
        if (reverse)
            Array.Reverse(data, offset, count);
    }
}
