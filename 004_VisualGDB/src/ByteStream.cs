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
}
