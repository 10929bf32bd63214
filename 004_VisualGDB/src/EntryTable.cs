using System;

/// <summary>
/// A table of the symbol index whose entries are 4-byte ints (TableSerializer.ReadTable).
/// </summary>
public class EntryTable
{
	readonly byte[] _Data;

	public EntryTable(byte[] data)
	{
		_Data = data;
	}

	public int Length => _Data.Length / 4;

	public int this[int index] => BitConverter.ToInt32(_Data, index * 4);
}
