using System;

/// <summary>
/// Converts between the engine's UTF-8 byte offsets and the editor's character (UTF-16) offsets
/// of one file, given the file's bytes.
/// </summary>
public static class LineOffsetUtilities
{
	/// <summary>
	/// Reads and writes the offset fields of one record; index runs from 0 to FieldCount - 1.
	/// </summary>
	public interface IOffsetAccessor<T>
	{
		int FieldCount { get; }

		int GetOffset(ref T value, int index);

		void SetOffset(ref T value, int index, int newPos);
	}

	/// <summary>
	/// Length of the UTF-8 sequence that starts with the given byte.
	/// </summary>
	public static int GetUtf8SequenceLength(byte leadByte)
	{
		if (leadByte < 0x80)
			return 1;
		if ((leadByte & 0xE0) == 0xC0)
			return 2;
		if ((leadByte & 0xF0) == 0xE0)
			return 3;
		if ((leadByte & 0xF8) == 0xF0)
			return 4;
		return 1;
	}

	/// <summary>
	/// Byte offset of the start of every line; lines end at '\n'.
	/// </summary>
	public static int[] GetLineStarts(byte[] bytes)
	{
		var starts = new System.Collections.Generic.List<int> { 0 };
		for (int p = 0; p < bytes.Length; p++)
			if (bytes[p] == (byte)'\n')
				starts.Add(p + 1);
		return starts.ToArray();
	}

	/// <summary>
	/// Converts byte offsets to character offsets in place.
	/// </summary>
	public static void ConvertToCharOffsets(byte[] bytes, int[] offsets)
	{
		Convert(bytes, offsets, true);
	}

	/// <summary>
	/// Converts the byte offsets held in each record to character offsets.
	/// </summary>
	public static void ConvertRecordsToCharOffsets<T>(byte[] bytes, T[] items, IOffsetAccessor<T> accessor)
	{
		ConvertFields(bytes, items, accessor, true);
	}

	/// <summary>
	/// Converts the character offsets held in each record to byte offsets.
	/// </summary>
	public static void ConvertRecordsToByteOffsets<T>(byte[] bytes, T[] items, IOffsetAccessor<T> accessor)
	{
		ConvertFields(bytes, items, accessor, false);
	}

	static void ConvertFields<T>(byte[] bytes, T[] items, IOffsetAccessor<T> accessor, bool bytesToChars)
	{
		int count = accessor.FieldCount;
		int[] offsets = new int[items.Length * count];
		for (int n = 0; n < items.Length; n++)
			for (int field = 0; field < count; field++)
				offsets[n * count + field] = accessor.GetOffset(ref items[n], field);
		Convert(bytes, offsets, bytesToChars);
		for (int n = 0; n < items.Length; n++)
			for (int field = 0; field < count; field++)
				accessor.SetOffset(ref items[n], field, offsets[n * count + field]);
	}

	/// <summary>
	/// One pass over the bytes in offset order. A four-byte sequence is two UTF-16 characters.
	/// Offsets past the end are moved by the length of the text.
	/// </summary>
	static void Convert(byte[] bytes, int[] offsets, bool bytesToChars)
	{
		int[] order = new int[offsets.Length];
		for (int n = 0; n < order.Length; n++)
			order[n] = n;
		int[] keys = (int[])offsets.Clone();
		Array.Sort(keys, order);

		int bytePos = 0, charPos = 0;
		foreach (int n in order)
		{
			int target = offsets[n];
			while (bytePos < bytes.Length && (bytesToChars ? bytePos : charPos) < target)
			{
				int len = GetUtf8SequenceLength(bytes[bytePos]);
				bytePos += len;
				charPos += len == 4 ? 2 : 1;
			}
			int reached = bytesToChars ? bytePos : charPos;
			offsets[n] = (bytesToChars ? charPos : bytePos) + Math.Max(0, target - reached);
		}
	}
}
