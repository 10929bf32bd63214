/*
 * Patches relocations into section bytes read from an ELF image, using symbol addresses computed
 * against a chosen section layout. The section layout comes either from caller-supplied section
 * addresses or from the image's own addresses, or, when neither gives any, from a consecutive
 * layout. Symbol addresses and per-section patchers are built lazily on first use and then reused.
 * For each relocation, a patcher picks a writer by machine and relocation type, and the writer
 * adds the symbol address into the buffer in little-endian order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using MeldeTia.Tools;

class RelocationApplier
{
    readonly ElfBase elf;
    readonly ElfSection[] sections;
    readonly bool considerIncludes;

    ulong[] symbolAddresses;
    RelocationPatcher[] patchers;

    /// <summary>
    /// Marks symbols whose address must not be written; Apply skips relocations that resolve to it.
    /// </summary>
    const ulong UnresolvedAddress = 0xFFFFFFFFFFFFFFFEul;

    public RelocationApplier(ElfBase plan, ElfSection[] symbols, bool considerIncludes)
    {
        elf = plan;
        sections = symbols;
        this.considerIncludes = considerIncludes;
    }

    public void ApplyPatch(byte[] data, ElfBase.SectionInfo si, long ba)
    {
        if (data == null || si == null)
            return;
        // Patchers are indexed by section index, so a section outside the table is ignored.
        if (patchers == null)
            patchers = new RelocationPatcher[elf.Sections.Count];
        if (si.Index < 0 || si.Index >= patchers.Length)
            return;
        if (symbolAddresses == null)
            symbolAddresses = ComputeSymbolAddresses();
        if (patchers[si.Index] == null)
            patchers[si.Index] = new RelocationPatcher(elf.GetRelocationTable(si), symbolAddresses, elf.Header.Machine);

        patchers[si.Index].Apply(data, ba);
    }

    public ulong GetAddress(int index)
    {
        if (symbolAddresses == null)
            symbolAddresses = ComputeSymbolAddresses();
        return symbolAddresses[index];
    }

    ulong[] ComputeSymbolAddresses()
    {
        ElfSymbol[] symbols = elf.LoadSymbols(ResolverOptions.AddNullStringForZeroItem, false);
        var maxIndex = symbols.Max(symbol => symbol.Index);
        ulong[] sectionAddresses = LayoutSections();
        ulong[] result = new ulong[maxIndex + 1];
        foreach (var symbol in symbols)
        {
            // Only symbols of type ValueThree or with a non-empty name get a slot; all others stay
            // 0.
            if (symbol.Index < result.Length && (symbol.Type == StepCode.ValueThree || !string.IsNullOrEmpty(symbol.Name)))
            {
                // ElementAtOrDefault gives null for an out-of-range section index, so such symbols
                // are skipped.
                ElfBase.SectionInfo section = elf.Sections.ElementAtOrDefault(symbol.SectionIndex);
                if (section == null)
                    continue;
                ulong address = sectionAddresses[section.Index];
                // A symbol keeps its offset within its section, moved to the laid-out section
                // address. Example: a symbol at 0x1040 in a section at 0x1000 laid out at
                // 0x10000000 gets 0x10000040.
                if (symbol.Type != StepCode.ValueThree)
                {
                    var delta = symbol.Address - section.Address;
                    address += delta;
                }
                else if (!(section.IsAllocated || considerIncludes))
                    address = UnresolvedAddress;

                result[symbol.Index] = address;
            }
        }

        return result;
    }

    public ulong[] LayoutSections()
    {
        // Maps caller-supplied section names to addresses; a null name is keyed as an empty
        // string.
        var knownAddresses = sections.EnsureNotNull().ToOverridingDictionary(section => section.Name ?? "", section => section.Address);
        var allSections = elf.Sections;
        bool noLoadedAddresses = !allSections.Any(section => section.IsAllocated && section.Address != 0);
        ulong nextAddress = 0x10000000;
        ulong[] result = new ulong[allSections.Count];

        for (int i = 0; i < allSections.Count; i++)
        {
            // The consecutive layout is used only when no allocated section has a nonzero address
            // and the caller supplied no sections.
            if (noLoadedAddresses && sections.IsNullOrEmpty() && allSections[i].IsAllocated)
            {
                ulong alignment = 8;
                // Alignment is the smallest power of two, at least 8, that reaches the section's
                // alignment, capped at 1 MiB. Example: alignment 20 gives 32; alignment 0 gives 8.
                for (; alignment < allSections[i].Alignment && alignment < 0x100000; alignment <<= 1)
                {
                }
                // Rounds up to the alignment. Example: nextAddress 0x10000013 with alignment 16
                // gives 0x10000020.
                result[i] = ((nextAddress + alignment - 1) & ~(alignment - 1));
                nextAddress = result[i] + allSections[i].Size;
            }
            else
            {
                ulong address;
                if (allSections[i].Name.IsNonTrivial() && knownAddresses.TryGetValue(allSections[i].Name, out address))
                    result[i] = address;
                else
                    result[i] = allSections[i].Address;
            }
        }

        return result;
    }

    class RelocationPatcher
    {
        ulong[] symbolAddresses;
        ElfBase.RelocationTable table;
        int model;
        const int MaxPatchSize = 8;

        public bool IsEnabled
        {
            get
            { return table.HasAddends; }
        }

        object syncRoot = new object();

        public RelocationPatcher(ElfBase.RelocationTable ed, ulong[] symbolAddresses, int model)
        {
            this.symbolAddresses = symbolAddresses;
            table = ed;
            this.model = model;
        }

        /// <summary>
        /// Binary search over relocation entries, which must be sorted by ascending address. It
        /// returns a matching index, or else the index of the first larger address. Example:
        /// addresses 0x10, 0x20, 0x30 and target 0x18 give 1.
        /// </summary>
        int FindFirstIndex(ulong address)
        {
            int high = table.Count - 1, low = 0;

            if (table.GetEntry(0, false).Address == address)
                return 0;
            if (table.GetEntry(high, false).Address == address)
                return high;
            while (low <= high)
            {
                var middle = (high + low) / 2;
                if (table.GetEntry(middle, false).Address == address)
                    return middle;
                if (table.GetEntry(middle, false).Address > address)
                    high = middle - 1;
                else
                    low = middle + 1;
            }

            return low;
        }

        public void Apply(byte[] data, long ba)
        {
            lock (syncRoot)
            {
                if (data == null || table.Count == 0)
                    return;
                // Starts up to MaxPatchSize bytes before the buffer, so relocations that begin
                // before it but overlap it are still patched.
                int index = FindFirstIndex((ulong)Math.Max(ba - MaxPatchSize, 0));
                for (; index < table.Count; index++)
                {
                    var reloc = table.GetEntry(index, true);
                    var offset = (long)reloc.Address - ba;
                    if (offset < -MaxPatchSize)
                        continue;
                    // Entries are sorted, so once one starts past the buffer end, none that follow
                    // can touch it.
                    if (offset > data.Length)
                        break;
                    var writer = RelocationWriters.GetWriter(model, reloc.TypeCode);
                    if (!writer.HasWidth)
                        continue;
                    if (reloc.Index < 0 || reloc.Index >= symbolAddresses.Length)
                        continue;
                    var address = symbolAddresses[reloc.Index];
                    if (address != UnresolvedAddress)
                        writer.WriteAddend(data, (int)offset, address, reloc.Offset.GetValueOrDefault(), !table.HasAddends);
                }
            }
        }
    }
}

public struct PatchWriter
{
    public byte width;

    public bool HasWidth
    {
        get { return width != 0; }
    }

    public PatchWriter(byte width, bool? option, string description)
    {
        this.width = width;
    }

    /// <summary>
    /// Writes width bits, in 8-bit steps, in little-endian order. Bytes before the buffer start or
    /// past its end are skipped. In place, each existing byte is added with carry. Example: width
    /// 32, address 0x1000, bytes 04 00 00 00 become 04 10 00 00.
    /// </summary>
    public void WriteAddend(byte[] buffer, int offset, ulong address, ulong addend, bool inPlace)
    {
        var value = address + (inPlace ? 0 : addend);

        for (int bit = 0; bit < width && offset < buffer.Length; bit += 8)
        {
            if (inPlace && offset >= 0)
                value += buffer[offset];

            if (offset >= 0)
                buffer[offset] = (byte)value;

            offset++;
            value >>= 8;
        }
    }
}
