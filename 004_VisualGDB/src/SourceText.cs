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

	/// <summary>
	/// Loads a source file; a file that does not exist gives null.
	/// </summary>
	public static SourceText h(string path)
	{
		if (!System.IO.File.Exists(path))
			return null;
		return new SourceText(System.IO.File.ReadAllBytes(path));
	}

	/// <summary>
	/// The character offset in Text of a byte offset in the file.
	/// </summary>
	public int ToCharOffset(int byteOffset)
	{
		if (HasBom)
			byteOffset -= 3;
		if (byteOffset <= 0)
			return 0;
		if (!HasMultibyteChars)
			return System.Math.Min(byteOffset, Text.Length);
		int bomLength = HasBom ? 3 : 0;
		if (byteOffset >= Bytes.Length - bomLength)
			return Text.Length;
		return Encoding.UTF8.GetCharCount(Bytes, bomLength, byteOffset);
	}

	/// <summary>
	/// The text of an engine range given in byte offsets. As in clang, the end is the start of the
	/// range's last token, so the token found there by the lexer is taken in whole.
	/// </summary>
	public string o(int start, int end, Lexer lexer)
	{
		int from = ToCharOffset(start);
		int to = ToCharOffset(end);
		if (to < from)
			return "";
		int lineStart = Text.LastIndexOf('\n', System.Math.Max(to - 1, 0)) + 1;
		if (to == 0)
			lineStart = 0;
		int lineEnd = Text.IndexOf('\n', to);
		if (lineEnd == -1)
			lineEnd = Text.Length;
		var state = Lexer2.TokenType.Whitespace;
		var tokens = lexer.Tokenize(Text.Substring(lineStart, lineEnd - lineStart), ref state, false);
		foreach (var token in tokens)
			if (token.Start == to - lineStart)
			{
				to = lineStart + token.End;
				break;
			}
		return Text.Substring(from, to - from);
	}

	/// <summary>
	/// The offset in Text where a zero-based line starts; a line past the last one starts at the
	/// end of the text.
	/// </summary>
	public int GetLineOffset(int line)
	{
		int offset = 0;
		for (int i = 0; i < line; i++)
		{
			int next = Text.IndexOf('\n', offset);
			if (next == -1)
				return Text.Length;
			offset = next + 1;
		}
		return offset;
	}

	/// <summary>
	/// The byte offset in the file of a line and column, as the engine counts offsets.
	/// </summary>
	public int GetOffset(ZalmeZa.Editor.Coordinates.SourceCoordinates position)
	{
		return ToByteOffset(GetLineOffset(position.Line) + position.CharOffset);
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
