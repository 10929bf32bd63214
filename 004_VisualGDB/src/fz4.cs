using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CM = Dravidor.CastExtensions;
using System.IO;
using System.Xml.XPath;
using System.Xml.Serialization;

public class DwarfReader : ElfBase
{
    public readonly o1 DebugInfo, DebugAbbrev, DebugStr, DebugLine, DebugLineStr;
    private readonly o1[] allSections;
    public const string SectionNameDebugInfo = ".debug_info";
    public const string SectionNameDebugRanges = ".debug_ranges";
    public const string SectionNameDebugRnglists = ".debug_rnglists";
    public const string SectionNameDebugFrame = ".debug_frame";
    public const string SectionNameDebugLoc = ".debug_loc";
    public const string SectionNameDebugLoclists = ".debug_loclists";
    public static List<ElfSymbol> ReadSymbols(byte[] symbolTable, byte[] stringTable, IFileHeader header, ResolverOptions options)
    {
        List<ElfSymbol> result = new List<ElfSymbol>();
        if (symbolTable == null || stringTable == null)
            return result;
        // Machine value 40 is the ELF code for ARM.
        bool isArm = header.Machine == 40;
        IPayloadReader entryReader = ElfBase.m(header.IsLittleEndian ? typeof(up4) : typeof(gy), header.IsValid);
        int entrySize = entryReader.Position;
        // Any trailing bytes shorter than a whole entry are ignored.
        int count = symbolTable.Length / entrySize;
        result.Capacity = count;
        for (int index = 0; index < count; index++)
        {
            IPixelFormat entry = (IPixelFormat)entryReader.ReadObject(symbolTable, index * entrySize);
            // With options.b set, symbols at address zero are dropped.
            if ((entry.h != 0UL || !options.b))
            {
                string name = null;
                // A name offset of zero, or one past the string table, leaves the name null.
                if ((0 != entry.f) && (((long)((ulong)entry.f)) < stringTable.Length))
                {
                    int end = 0;
                    end = ((int)entry.f);
                    // A name with no terminating zero runs to the end of the table.
                    for (; end < stringTable.Length; end++)
                        if ((0 == stringTable[end]))
                            break;
                    name = System.Text.Encoding.ASCII.GetString(stringTable, ((int)entry.f), ((end - ((int)entry.f))));
                }
                // Unnamed symbols are kept only when options.g is set.
                if ((!string.IsNullOrEmpty(name) || options.g))
                {
                    // Names starting with '$' are dropped unless options.i is set. Null names pass
                    // this test, so name[0] is never read on null.
                    if ((null == name || options.i || name[0] != '$'))
                    {
                        // The low four bits of the info byte hold the symbol type and the high
                        // four bits the binding, as in the ELF symbol table layout.
                        StepCode type = ((StepCode)(entry.e & 15));
                        // On ARM with options.d set, every address except those of type ValueOne
                        // goes through ElfBase.m1.
                        if ((isArm && options.d && type != StepCode.ValueOne))
                            entry.h = ElfBase.m1(entry.h);
                        result.Add(new ElfSymbol { d = entry.h, f = name, b = entry.a, h = type, a = ((sf2)(((entry.e >> 4) & 15))), e = index, g = entry.j });
                    }
                }
            }
        }
        // Derives symbols from marker triples. For example, foo_start = 0x1000 and foo_end =
        // 0x1400 add a symbol "foo" at 0x1000 with size 0x400.
        if (options.e)
        {
            Dictionary<string, SymbolRange> ranges = new Dictionary<string, SymbolRange>();
            HashSet<ulong> sizedAddresses = new HashSet<ulong>();
            // Only unsized symbols count as markers. The suffix lengths 6, 4 and 5 strip "_start",
            // "_end" and "_size". If a marker name repeats, the last one seen wins.
            foreach (ElfSymbol symbol in result)
                if (null != symbol.f)
                    if (0UL != symbol.b)
                        sizedAddresses.Add(symbol.d);
                    else if (symbol.f.EndsWith("_start"))
                        DataExtensions.GetOrInsertNew(ranges, symbol.f.Substring(0, (symbol.f.Length - 6))).Start = symbol.d;
                    else if (symbol.f.EndsWith("_end"))
                        (DataExtensions.GetOrInsertNew(ranges, symbol.f.Substring(0, (symbol.f.Length - 4)))).End = symbol.d;
                    else if (symbol.f.EndsWith("_size"))
                        (DataExtensions.GetOrInsertNew(ranges, symbol.f.Substring(0, (symbol.f.Length - 5)))).Size = symbol.d;
            // A range needs a start plus either an end or a size. It is skipped when a symbol with
            // a nonzero size already sits at that start address, so no duplicate is added.
            foreach (var pair in ranges)
                if (pair.Value.Start.HasValue)
                    if (pair.Value.End.HasValue || pair.Value.Size.HasValue)
                        if (!sizedAddresses.Contains(pair.Value.Start.Value))
                        {
                            ulong size;
                            // When both an end and a size are present, the end takes precedence.
                            if (pair.Value.End.HasValue)
                                size = (pair.Value.End.Value - pair.Value.Start.Value);
                            else
                                size = (pair.Value.Size.Value);
                            result.Add(new ElfSymbol { f = pair.Key, d = pair.Value.Start.Value, b = size, h = StepCode.ValueOne });
                        }
        }
        return result;
    }
    private Dictionary<ulong, AbbreviationTable> abbrevTables = new Dictionary<ulong, AbbreviationTable>();
    public DwarfReader(Stream stream, LoadCallback loadCallback = null, bool ownsStream = true, ElfSection[] sections = null, string path = null, bool flag = false) : base(stream, loadCallback, ownsStream, sections, path, flag)
    {
        this.DebugInfo = new o1(this, ".debug_info", false);
        this.DebugAbbrev = new o1(this, ".debug_abbrev", false);
        this.DebugStr = new o1(this, ".debug_str", true);
        this.DebugLine = new o1(this, ".debug_line", false);
        this.DebugLineStr = new o1(this, ".debug_line_str", false);
        this.allSections = new[] { this.DebugInfo, this.DebugAbbrev, this.DebugStr, this.DebugLine, this.DebugLineStr };
    }
    public DwarfReader(string path, LoadCallback loadCallback = null, ElfSection[] sections = null, bool flag = false) : this(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), loadCallback, true, sections, path, flag)
    {
    }
    public RangeEntry[] GetAddressRanges(out AddressInfo2 section, out int entrySize)
    {
        entrySize = RangeEntry.g(base.o.IsLittleEndian);
        section = this.g(DwarfReader.SectionNameDebugRanges);
        byte[] data = this.v2(section, true);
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
        // Tables are cached per .debug_abbrev offset, so units that share an offset parse it once.
        if (this.abbrevTables.TryGetValue(offset, out table))
            return table;
        table = AbbreviationTable.Parse(this.DebugAbbrev.d(true), offset);
        this.abbrevTables[offset] = table;
        return table;
    }
    public DebugInfo[] ReadCompilationUnits()
    {
        ElfSectionStream stream = this.DebugInfo.d(true);
        // The section stream can be shared, so it is rewound before the units are read from the
        // start.
        stream.Position = 0;
        return global::DebugInfo.w(stream, base.i);
    }
    public SymbolIndex CreateSymbolIndex()
    {
        return new SymbolIndex(this);
    }
    public override void Dispose()
    {
        // The section wrappers are disposed before the base class releases the stream.
        ActionDisposable.h<o1>(allSections);
        base.Dispose();
    }
    public IDisposable CreateSectionLifetime()
    {
        // Disposing the returned object ends the lifetime of all five debug sections together.
        return new fu2(this.allSections.ArraySelect((section) => section.a()));
    }
    public SymbolCollection LoadUnits(FileFlags flags, BuildProgress progress = null)
    {
        using (var builder = new SymbolCollection.SymbolCollectionBuilder(this, flags, progress))
            return builder.Build();
    }
    public FdeIndex BuildSymbols(jj4 mode, FileFlags flags, ResolverOptions options, LocationReaderFactory locationReaders = null, BuildProgress progress = null)
    {
        ElfSymbol[] elfSymbols = this.h1(options, false).ToArray();
        ulong[] addresses = this.b(elfSymbols);
        be1[] sectionInfos = base.b2.ArraySelect((section) => new be1(section));
        int index;
        // The addresses array is indexed in parallel with the section list.
        if (addresses != null)
            for (index = 0; index < sectionInfos.Length; index++)
                sectionInfos[index].a = addresses[index];
        FdeEntry[] fdeEntries = null;
        SymbolCollection symbols = this.LoadUnits(flags, progress);
        if (null != addresses)
            FdeIndex.n(symbols, sectionInfos);
        // The FDE index is built only for Compressed files that have location readers and at least
        // one unit. It uses the first unit's address size for the whole frame section.
        if ((((flags & FileFlags.Compressed)) != 0) && null != locationReaders && !symbols.Symbols.IsNullOrEmpty())
        {
            if (null != progress)
                progress.c_2("Computing FDE index...");
            fdeEntries = this.ComputeFdeIndex(locationReaders, symbols.Symbols[0].p1.b);

        }
        if (progress != null)
            progress.c_2("Matching ELF/DWARF symbols...");

        var index2 = new FdeIndex(symbols, elfSymbols, mode, base.o.Machine, sectionInfos, null, fdeEntries, null, new RangeListProvider(this), false);
        if (progress != null)
            progress.c_2(string.Format("Built {0} combined symbols", index2.j1.Length));
        return index2;
    }
    FdeEntry[] ComputeFdeIndex(LocationReaderFactory factory, int addressSize)
    {
        try
        {
            ElfSectionStream stream = y2(DwarfReader.SectionNameDebugFrame, false);
            if ((null == stream))
                return null;
            CallFrameReader frameReader = new CallFrameReader(factory, stream, addressSize, base.i);
            List<FdeEntry> entries = new List<FdeEntry>();
            // A malformed entry ends the scan, but the entries read before it are kept.
            while (!frameReader.g)
            {
                try
                {
                    CallFrameReader.FdeDetails details = frameReader.h(false);
                    if ((null == details))
                        break;
                    CallFrameReader.FdeRecord record = (details as CallFrameReader.FdeRecord);
                    // Records whose e value is zero are left out of the index.
                    if ((null != record && 0UL != record.e))
                        entries.Add(new FdeEntry(record.e, record.g));
                }
                catch { break; }
            }
            // Entries are returned sorted ascending by start address.
            entries.Sort((first, second) => first.b.CompareTo(second.b));
            return entries.ToArray();
        }
        catch (Exception ex)
        {
            factory.q(ex, "Failed to compute FDE index");
            return null;
        }
     }
    public wi1 CreateAddressReader()
    {
        return new AddressSectionReader(this);
    }
    private class SymbolRange
    {
        public Nullable<ulong> Start;
        public Nullable<ulong> End;
        public Nullable<ulong> Size;
    }
    public class SymbolIndex
    {
        private readonly Dictionary<ulong, SourceLocation> byAddress = new Dictionary<ulong, SourceLocation>();
        private readonly Dictionary<string, SourceLocation> byName = new Dictionary<string, SourceLocation>();
        public SymbolIndex(DwarfReader reader)
        {
            foreach (var symbol in reader.BuildSymbols(jj4.a, FileFlags.d, ResolverOptions.f).j1)
            {
                ulong address = symbol.o;
                // Addresses 0 and ulong.MaxValue are not indexed. When an address or name repeats,
                // the later symbol overwrites the earlier one.
                if ((address != 0 && address != ulong.MaxValue))
                    this.byAddress[address] = symbol.d;
                SourceLocation3 location = symbol.llv;
                CompilationUnit.Function2 function = location.b;
                string name = function.i;
                if (((object)name) != null)
                    this.byName[name] = symbol.d;
            }
        }
        public bool TryFindSymbol(ElfSymbol symbol, out SourceLocation location, bool adjustAddress = false)
        {
            ulong address = symbol.d;
            // adjustAddress applies the same ElfBase.m1 mapping used on ARM symbols, so that the
            // lookup key matches.
            if (adjustAddress)
                address = ElfBase.m1(address);
            // A hit counts only if the location has a file. The lookup tries the address first and
            // then falls back to the name.
            if ((this.byAddress.TryGetValue(address, out location) && location.HasFile))
                return true;
            if ((symbol.f != null && this.byName.TryGetValue(symbol.f, out location) && location.HasFile))
                return true;
            return false;
        }
    }
    class RangeListProvider : uy
    {
        private DwarfReader reader;
        private RangeReaderBase rangesReader, rnglistsReader;
        Dictionary<CompilationUnit, DebugInfo.DieTree> dieTrees;
        public RangeListProvider(DwarfReader reader)
        {
            dieTrees = new Dictionary<CompilationUnit, DebugInfo.DieTree>();
            this.reader = reader;
            ElfSectionStream stream;
            stream = reader.y2(DwarfReader.SectionNameDebugRanges, false);
            if ((null != stream))
                this.rangesReader = new RangeListReader(stream);
            stream = reader.y2(DwarfReader.SectionNameDebugRnglists, false);
            if ((null != stream))
                this.rnglistsReader = new fj1(stream, this.reader.CreateAddressReader());
        }
        public IEnumerable<RangeEntry> GetRanges(CompilationUnit unit, ulong offset)
        {
            // Units of version 5 and later read ranges from .debug_rnglists, and older units from
            // .debug_ranges. When the matching section is absent, an empty list is returned.
            RangeReaderBase rangeReader = (((unit.p1.c >= 5)) ? this.rnglistsReader : this.rangesReader);
            if ((null != rangeReader))
                return rangeReader.ReadRanges(unit.p1, ((long)offset));
            return new RangeEntry[0];
        }
    }
    class AddressSectionReader : wi1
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
    public static void ConditionalReverse(bool reverse, byte[] data, int offset, int count)
    {
        if (reverse)
            Array.Reverse(data, offset, count);
    }
}
