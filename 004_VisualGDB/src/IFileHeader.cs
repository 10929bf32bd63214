using System;
using Dravidor;
using System.Xml.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// The header of an ELF file. Serialization may yield either ELFHeader32 or ELFHeader64 behind
/// this interface.
/// </summary>
[Subtypes(typeof(ELFHeader32), typeof(ELFHeader64))]
public interface IFileHeader
{
    ushort ObjectType { get; set; }

    ushort Machine { get; set; }
    uint Version { get; set; }
    /// <summary>
    /// Addresses and offsets are 64-bit so both header widths fit without truncation.
    /// </summary>
    ulong EntryAddress { get; set; }
    ulong ProgramHeaderOffset { get; set; }
    ulong SectionHeaderOffset { get; set; }
    uint Flags { get; set; }
    ushort HeaderSize { get; set; }
    ushort ProgramHeaderEntrySize { get; set; }
    ushort ProgramHeaderCount { get; set; }
    ushort SectionHeaderEntrySize { get; set; }
    ushort SectionHeaderCount { get; set; }
    ushort SectionNameIndex { get; set; }

    /// <summary>
    /// Word size and byte order are derived from the header's identification bytes, so they have
    /// no setter.
    /// </summary>
    bool Is64Bit { get; }
    bool IsBigEndian { get; }
}
