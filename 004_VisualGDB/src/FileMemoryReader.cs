using System.Collections.Generic;
using System.IO;

/// <summary>
/// Target memory saved to a file: a list of blocks, each its 64-bit start address, its 32-bit
/// length and its bytes (little-endian). Addresses that no block holds are read from the fallback
/// reader, or are not readable without one.
/// </summary>
public class FileMemoryReader : MemoryReader
{
	readonly List<KeyValuePair<ulong, byte[]>> _Blocks = new List<KeyValuePair<ulong, byte[]>>();
	readonly MemoryReader _Fallback;

	public FileMemoryReader(string path, MemoryReader fallback)
	{
		_Fallback = fallback;
		using (var reader = new BinaryReader(File.OpenRead(path)))
			while (reader.BaseStream.Position < reader.BaseStream.Length)
			{
				ulong address = reader.ReadUInt64();
				int length = reader.ReadInt32();
				var data = reader.ReadBytes(length);
				if (data.Length != length)
					throw new EndOfStreamException("The memory file ends inside the block at 0x" + address.ToString("x8"));
				_Blocks.Add(new KeyValuePair<ulong, byte[]>(address, data));
			}
	}

	/// <summary>
	/// Reads from the block that holds address, up to the end of that block.
	/// </summary>
	public override int ReadMemory(ulong address, byte[] buffer, int offset, int count)
	{
		foreach (var block in _Blocks)
			if (address >= block.Key && address - block.Key < (ulong)block.Value.Length)
			{
				int start = (int)(address - block.Key);
				int done = System.Math.Min(count, block.Value.Length - start);
				System.Array.Copy(block.Value, start, buffer, offset, done);
				return done;
			}
		return _Fallback?.ReadMemory(address, buffer, offset, count) ?? 0;
	}
}
