using System;
using System.IO;
using System.Text;

/// <summary>
/// Writes tagged binary records (a tag byte followed by its fields) to a stream, little-endian;
/// ByteStream reads them back.
/// </summary>
public class BinaryTagWriter : IDisposable
{
	readonly Stream _Stream;
	readonly bool _CloseStream;
	readonly byte[] _Buffer = new byte[8];

	public BinaryTagWriter(Stream stream, bool closeStream = false)
	{
		_Stream = stream;
		_CloseStream = closeStream;
	}

	public void WriteByte(byte value)
	{
		_Stream.WriteByte(value);
	}

	public void WriteInt32(int value)
	{
		WriteUInt32((uint)value);
	}

	public void WriteUInt32(uint value)
	{
		for (int i = 0; i < 4; i++)
			_Buffer[i] = (byte)(value >> (8 * i));
		_Stream.Write(_Buffer, 0, 4);
	}

	public void WriteUInt64(ulong value)
	{
		for (int i = 0; i < 8; i++)
			_Buffer[i] = (byte)(value >> (8 * i));
		_Stream.Write(_Buffer, 0, 8);
	}

	/// <summary>
	/// The UTF-8 length as an Int32, then the bytes; null is written as the length -1.
	/// </summary>
	public void WriteString(string value)
	{
		if (value == null)
		{
			WriteInt32(-1);
			return;
		}
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		WriteInt32(bytes.Length);
		_Stream.Write(bytes, 0, bytes.Length);
	}

	public void Dispose()
	{
		_Stream.Flush();
		if (_CloseStream)
			_Stream.Dispose();
	}
}
