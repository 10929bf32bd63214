using System;
using System.Text;

/// <summary>
/// Reads the engine's global symbol list of a file (EditorContext.AnalysisResult.GetGlobalSymbolList,
/// read by FileIndex's GlobalSymbolList) from a position of its data: little-endian 32-bit integers,
/// single bytes and strings stored as their UTF-8 byte count and bytes. Reading past the end (or
/// past the given length) throws.
/// </summary>
public class SymbolStreamReader
{
	public readonly byte[] Data;
	readonly int _End;
	int _Position;

	/// <summary>
	/// length -1 reads to the end of the data.
	/// </summary>
	public SymbolStreamReader(byte[] data, int offset, int length)
	{
		Data = data ?? throw new ArgumentNullException(nameof(data));
		if (offset < 0 || offset > data.Length)
			throw new ArgumentOutOfRangeException(nameof(offset));
		_Position = offset;
		_End = length < 0 ? data.Length : Math.Min(data.Length, offset + length);
	}

	void Require(int count)
	{
		if (count < 0 || _Position + count > _End)
			throw new Exception("Unexpected end of the global symbol list");
	}

	public int ReadInt()
	{
		Require(4);
		int value = BitConverter.ToInt32(Data, _Position);
		_Position += 4;
		return value;
	}

	public byte ReadByte()
	{
		Require(1);
		return Data[_Position++];
	}

	public string ReadString()
	{
		int length = ReadInt();
		Require(length);
		string value = Encoding.UTF8.GetString(Data, _Position, length);
		_Position += length;
		return value;
	}
}
