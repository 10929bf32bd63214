using System;
using Dravidor;
using System.Xml.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Serialization may yield either BinaryHeader or ExtendedHeader behind this interface.
/// </summary>
[Subtypes(typeof(BinaryHeader), typeof(ExtendedHeader))]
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
    /// Byte order and validity are derived from the header, so they have no setter.
    /// </summary>
    bool IsLittleEndian { get; }
    bool IsValid { get; }
}
