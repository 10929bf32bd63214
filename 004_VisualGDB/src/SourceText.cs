using System.Collections.Generic;
using System.Text;

/// <summary>
/// The text of a source file together with its UTF-8 bytes, so that character offsets in the
/// text can be turned into byte offsets in the file.
/// </summary>
public class SourceText
{
	public readonly string Text;
	public readonly byte[] Bytes;
	public readonly bool HasMultibyteChars;

	public IEnumerable<SourceLine> GetLines()
	{
		int line = 0;
		int start = 0;
		int byteOffset = HasBom ? 3 : 0;
		while (start < Text.Length)
		{
			int end = Text.IndexOf('\n', start);
			if (end == -1)
				end = Text.Length;
			else
				end++;
			string text = Text.Substring(start, end - start);
			int byteLength = HasMultibyteChars ? Encoding.UTF8.GetByteCount(text) : text.Length;
			yield return new SourceLine { Text = text, Line = line, Offset = start, ByteOffset = byteOffset, EndByteOffset = byteOffset + byteLength };
			byteOffset += byteLength;
			start = end;
			line++;
		}
	}

	public SourceText(string text)
	{
		Text = text;
		Bytes = Encoding.UTF8.GetBytes(text);
		HasMultibyteChars = Bytes.Length != Text.Length;
	}

	/// <summary>
	/// A UTF-8 BOM is left out of Text but kept in Bytes, so byte offsets count the three BOM
	/// bytes.
	/// </summary>
	public SourceText(byte[] data)
	{
		Bytes = data;
		if (HasBom)
			Text = Encoding.UTF8.GetString(data, 3, data.Length - 3);
		else
			Text = Encoding.UTF8.GetString(data);
		HasMultibyteChars = Bytes.Length != Text.Length;
	}

	public bool HasBom
	{
		get { return Bytes.Length >= 3 && Bytes[0] == 239 && Bytes[1] == 187 && Bytes[2] == 191; }
	}

	public int ToByteOffset(int charOffset)
	{
		if (!HasMultibyteChars)
			return charOffset;
		// An offset beyond the text is returned unchanged rather than converted.
		if (charOffset <= Text.Length)
		{
			charOffset = Encoding.UTF8.GetByteCount(Text.Substring(0, charOffset));
			if (HasBom)
				charOffset += 3;
		}
		return charOffset;
	}

	/// <summary>
	/// One line with its line break. Offset counts characters of Text; ByteOffset and EndByteOffset
	/// count bytes of the file, as the parser's ranges and tokens do.
	/// </summary>
	public struct SourceLine
	{
		public string Text;
		public int Line;
		public int Offset;
		public int ByteOffset;
		public int EndByteOffset;
	}
}
