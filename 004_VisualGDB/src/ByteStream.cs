using System;

/// <summary>
/// Reads a byte array from Start up to End; an End of -1 means the end of the array.
/// </summary>
public struct ByteStream
{
	public readonly byte[] Buffer;
	public readonly int Start;
	public readonly int End;
	int m_Position;

	public int Length => End - Start;

	public ByteStream(byte[] buffer, int start, int end)
	{
		Buffer = buffer;
		Start = start;
		End = end < 0 ? buffer.Length : end;
		m_Position = start;
	}

	/// <summary>
	/// Returns the next length bytes and moves past them.
	/// </summary>
	public byte[] u(int length)
	{
		if (length < 0 || length > End - m_Position)
			throw new IndexOutOfRangeException("Unexpected end of data");
		byte[] result = new byte[length];
		Array.Copy(Buffer, m_Position, result, 0, length);
		m_Position += length;
		return result;
	}

	// The values below are little-endian, as BinaryTagWriter writes them.

	public byte ReadByte()
	{
		if (m_Position >= End)
			throw new IndexOutOfRangeException("Unexpected end of data");
		return Buffer[m_Position++];
	}

	public int ReadInt32()
	{
		return BitConverter.ToInt32(u(4), 0);
	}

	public ulong ReadUInt64()
	{
		return BitConverter.ToUInt64(u(8), 0);
	}

	/// <summary>
	/// A string is its UTF-8 length as an Int32, then its bytes; a length of -1 is null.
	/// </summary>
	public string ReadString()
	{
		int length = ReadInt32();
		if (length < 0)
			return null;
		return System.Text.Encoding.UTF8.GetString(u(length));
	}
}
