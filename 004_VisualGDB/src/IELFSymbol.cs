/// <summary>
/// An entry of an ELF symbol table. The Subtypes attribute lists the concrete types accepted in
/// place of this interface (32-bit and 64-bit layout), so a new implementation has to be added
/// there.
/// </summary>
[Subtypes(typeof(ELFSymbol32), typeof(ELFSymbol64))]
public interface IELFSymbol
{
    /// <summary>
    /// Offset of the name in the string table.
    /// </summary>
    uint Name { get; set; }
    /// <summary>
    /// Binding in the high four bits, type in the low four.
    /// </summary>
    byte Info { get; set; }
    byte Other { get; set; }
    ushort SectionIndex { get; set; }
    ulong Value { get; set; }
    ulong Size { get; set; }
}
