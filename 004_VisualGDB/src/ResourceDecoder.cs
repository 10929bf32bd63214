using System;
using System.IO;
using System.Text;

/// <summary>
/// Reads a block written by StringTable: zero-terminated UTF-8 strings, each found by the offset
/// of its first byte.
/// </summary>
public class ResourceDecoder
{
	readonly byte[] m_Data;
	readonly int m_Length;

	public ResourceDecoder(byte[] data)
	{
		m_Data = data;
		m_Length = data.Length;
	}

	/// <summary>
	/// Reads length bytes of the stream, starting at offset.
	/// </summary>
	public ResourceDecoder(Stream stream, int offset, int length)
	{
		if (offset != 0 || stream.CanSeek)
			stream.Position = offset;
		m_Data = new byte[length];
		int done = 0;
		while (done < length)
		{
			int read = stream.Read(m_Data, done, length - done);
			if (read <= 0)
				throw new EndOfStreamException("The string table ends early");
			done += read;
		}
		m_Length = length;
	}

	public string GetString(int offset)
	{
		return Decode(offset, m_Data, m_Length);
	}

	/// <summary>
	/// The string that starts at offset and runs to the next zero byte (or the end of the data).
	/// </summary>
	public static string Decode(int offset, byte[] buffer, int length)
	{
		if (offset < 0 || offset >= length)
			throw new ArgumentOutOfRangeException(nameof(offset), "No string starts at offset " + offset);
		int end = Array.IndexOf(buffer, (byte)0, offset, length - offset);
		if (end == -1)
			end = length;
		return Encoding.UTF8.GetString(buffer, offset, end - offset);
	}
}
