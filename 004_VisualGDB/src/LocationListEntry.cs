/// <summary>
/// An entry of a location list: the addresses it covers and the expression that gives the
/// location there.
/// </summary>
public struct LocationListEntry
{
	public ulong Start;
	public ulong End;
	public byte[] Program;
	/// <summary>
	/// A DWARF 5 default location: it applies wherever no other entry does.
	/// </summary>
	public bool IsDefault;

	public int Length => Program?.Length ?? 0;

	public bool Contains(ulong address) => address >= Start && address < End;

	public override string ToString()
	{
		return IsDefault ? "default" : string.Format("0x{0:x8}-0x{1:x8}", Start, End);
	}
}
