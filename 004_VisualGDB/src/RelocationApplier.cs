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

    const ulong UnresolvedAddress = 0xFFFFFFFFFFFFFFFEul;

    public RelocationApplier(ElfBase plan, ElfSection[] symbols, bool considerIncludes)
    {
        elf = plan;
        sections = symbols;
        this.considerIncludes = considerIncludes;
    }

    public void ApplyPatch(byte[] data, ElfBase.AddressInfo2 si, long ba)
    {
        if (data == null || si == null)
            return;
        if (patchers == null)
            patchers = new RelocationPatcher[elf.b2.Count];
        if (si.h < 0 || si.h >= patchers.Length)
            return;
        if (symbolAddresses == null)
            symbolAddresses = ComputeSymbolAddresses();
        if (patchers[si.h] == null)
            patchers[si.h] = new RelocationPatcher(elf.j1(si), symbolAddresses, elf.o.i1);

        patchers[si.h].Apply(data, ba);
    }

    public ulong GetAddress(int index)
    {
        if (symbolAddresses == null)
            symbolAddresses = ComputeSymbolAddresses();
        return symbolAddresses[index];
    }

    ulong[] ComputeSymbolAddresses()
    {
        ElfSymbol[] symbols = elf.h1(ResolverOptions.j.h(), false);
        var maxIndex = symbols.Max(symbol => symbol.e);
        ulong[] sectionAddresses = LayoutSections();
        ulong[] result = new ulong[maxIndex + 1];
        foreach (var symbol in symbols)
        {
            // Only symbols of kind ValueThree or symbols with a name get an address; all others
            // stay 0.
            if (symbol.e < result.Length && (symbol.h == StepCode.ValueThree || !string.IsNullOrEmpty(symbol.f)))
            {
                ElfBase.AddressInfo2 section = elf.b2.TryGet(symbol.g);
                if (section == null)
                    continue;
                ulong address = sectionAddresses[section.h];
                if (symbol.h != StepCode.ValueThree)
                {
                    // A symbol keeps its offset from its section's start when the section is moved
                    // to its laid-out address.
                    var delta = symbol.d - section.f1;
                    address += delta;
                }
                else if (!(section.v || considerIncludes))
                    address = UnresolvedAddress;

                result[symbol.e] = address;
            }
        }

        return result;
    }

    public ulong[] LayoutSections()
    {
        // Later entries with the same name replace earlier ones; a null name is stored under the
        // empty key.
        var knownAddresses = sections.EnsureNotNull().ToOverridingDictionary(section => section.b ?? "", section => section.a);
        var allSections = elf.b2;
        bool noLoadedAddresses = !allSections.Any(section => section.v && section.f1 != 0);
        // With no section carrying a load address and no explicit layout given, loaded sections
        // are packed upward from this base in table order.
        ulong nextAddress = 0x10000000;
        ulong[] result = new ulong[allSections.Count];

        for (int i = 0; i < allSections.Count; i++)
        {
            if (noLoadedAddresses && sections.IsNullOrEmpty() && allSections[i].v)
            {
                ulong alignment = 8;
                // Alignment is the smallest power of two, at least 8, that reaches the section's
                // alignment, capped at 1 MiB. Example: j = 20 gives 32; j = 0 gives 8.
                for (; alignment < allSections[i].j && alignment < 0x100000; alignment <<= 1)
                {
                }
                // Rounds up to the alignment. Example: next 0x10000005 with alignment 8 gives
                // 0x10000008.
                result[i] = ((nextAddress + alignment - 1) & ~(alignment - 1));
                nextAddress = result[i] + allSections[i].a;
            }
            else
            {
                ulong address;
                // A name listed in the supplied sections overrides the section's own address;
                // otherwise the address from the image is kept.
                if (allSections[i].f.IsNonTrivial() && knownAddresses.TryGetValue(allSections[i].f, out address))
                    result[i] = address;
                else
                    result[i] = allSections[i].f1;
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
            { return table.b; }
        }

        object syncRoot = new object();

        public RelocationPatcher(ElfBase.RelocationTable ed, ulong[] symbolAddresses, int model)
        {
            this.symbolAddresses = symbolAddresses;
            table = ed;
            this.model = model;
        }

        int FindFirstIndex(ulong address)
        {
            int high = table.g - 1, low = 0;

            if (table.p(0, false).Address == address)
                return 0;
            if (table.p(high, false).Address == address)
                return high;
            while (low <= high)
            {
                var middle = (high + low) / 2;
                if (table.p(middle, false).Address == address)
                    return middle;
                if (table.p(middle, false).Address > address)
                    high = middle - 1;
                else
                    low = middle + 1;
            }

            // With no exact match this is the first entry above the address, so entries are
            // visited in ascending order.
            return low;
        }

        public void Apply(byte[] data, long ba)
        {
            lock (syncRoot)
            {
                if (data == null || table.g == 0)
                    return;
                // Starts up to MaxPatchSize bytes before the buffer, so a patch that begins
                // earlier but runs into the buffer is still written.
                int index = FindFirstIndex((ulong)Math.Max(ba - MaxPatchSize, 0));
                for (; index < table.g; index++)
                {
                    var reloc = table.p(index, true);
                    var offset = (long)reloc.Address - ba;
                    if (offset < -MaxPatchSize)
                        continue;
                    // Entries are sorted by address, so the first one past the buffer's end ends
                    // the scan.
                    if (offset > data.Length)
                        break;
                    var writer = RelocationWriters.c(model, reloc.TypeCode);
                    if (!writer.HasWidth)
                        continue;
                    if (reloc.Index < 0 || reloc.Index >= symbolAddresses.Length)
                        continue;
                    var address = symbolAddresses[reloc.Index];
                    if (address != UnresolvedAddress)
                        writer.WriteAddend(data, (int)offset, address, reloc.Offset.GetValueOrDefault(), !table.b);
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

    public void WriteAddend(byte[] buffer, int offset, ulong address, ulong addend, bool inPlace)
    {
        // With inPlace the addend comes from the bytes in the buffer instead of the entry.
        var value = address + (inPlace ? 0 : addend);

        for (int bit = 0; bit < width && offset < buffer.Length; bit += 8)
        {
            // Bytes are little-endian. Each stored byte is added to the running value, and the
            // value is shifted right after each byte is written.
            if (inPlace && offset >= 0)
                value += buffer[offset];

            // Bytes before the buffer's start are skipped, so only the visible part of the patch
            // is written.
            if (offset >= 0)
                buffer[offset] = (byte)value;

            offset++;
            value >>= 8;
        }
    }
}
