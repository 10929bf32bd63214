/// <summary>
/// A table of the symbol index kept as raw bytes, with the size of its entries (c).
/// </summary>
public class RawTable
{
	public readonly int c;
	readonly byte[] _Data;

	public RawTable(int entrySize, byte[] data)
	{
		c = entrySize;
		_Data = data;
	}

	/// <summary>
	/// The table's bytes.
	/// </summary>
	public byte[] a()
	{
		return _Data;
	}
}
