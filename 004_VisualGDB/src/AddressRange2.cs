/// <summary>
/// Describes an address range by start and byte size. End is the exclusive bound Start + Size, so
/// Start 0x1000 with Size 0x20 gives End 0x1020, printed as 0x00001000..0x00001020.
/// </summary>
public struct AddressRange2
{
	public ulong Start;
	public uint Size;
	public bool IsEnabled;
	public ElfSymbol Info;
	public AddressRangeKind Kind;

	public ulong End
	{
		get { return Start + Size; }
	}

	public AddressRange2(ulong start, uint size, bool isEnabled)
	{
		Start = start;
		Size = size;
		IsEnabled = isEnabled;
		Info = default(ElfSymbol);
		Kind = AddressRangeKind.Regular;
	}

	public AddressRange2(ulong start, uint size, ElfSymbol info, AddressRangeKind kind)
		: this(start, size, false)
	{
		Info = info;
		Kind = kind;
	}

	public override string ToString()
	{
		return string.Format("0x{0:x8}..0x{1:x8}", Start, End);
	}
}
