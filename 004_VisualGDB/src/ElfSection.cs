/// <summary>
/// A section of an ELF file by name and load address; used to give sections another address
/// than the file's own.
/// </summary>
public struct ElfSection
{
    public readonly string Name;
    public readonly ulong Address;

    public ElfSection(string name, ulong address)
    {
        Name = name;
        Address = address;
    }

    public override string ToString()
    {
        return string.Format("{0} at 0x{1:x}", Name, Address);
    }
}
