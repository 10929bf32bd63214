/*
 * Presents a byte array as a sequence of 64-bit integers, reading and writing element i through
 * BitConverter at byte offset i * 8, so values follow the host's byte order. The array passed in
 * is kept by reference, so writes through either indexer show up in Bytes.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class Int64Buffer : IEnumerable<long>
{
	public readonly byte[] Bytes;
	public const int ElementSize = 8;
	public Int64Buffer(byte[] data)
	{
		Bytes = data;
	}
	public Int64Buffer(int elements) : this(new byte[elements * 8])
	{
	}
	public int ByteLength { get { return Bytes.Length; } }
	/// <summary>
	/// Integer division drops trailing bytes: a 20-byte array gives Count 2, so bytes 16 to 19 are
	/// never enumerated.
	/// </summary>
	public int Count { get { return Bytes.Length / 8; } }
	public long this[int index]
	{
		get
		{
			return BitConverter.ToInt64(Bytes, index * 8);
		}
		set
		{
			BitConverter.GetBytes(value).CopyTo(Bytes, index * 8);
		}
	}

	public long this[uint index]
	{
		get
		{
			return BitConverter.ToInt64(Bytes, (int)index * 8);
		}
		set
		{
			BitConverter.GetBytes(value).CopyTo(Bytes, index * 8);
		}
	}

	public IEnumerator<long> GetEnumerator()
	{
		for (int i = 0; i < Count; i++)
			yield return this[i];
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}
}
