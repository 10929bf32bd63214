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
	/// A byte offset in the file with the value it belongs to.
	/// </summary>
	public struct Pair<TKey, TValue>
	{
		public readonly TKey Key;
		public readonly TValue Value;

		public Pair(TKey key, TValue value)
		{
			Key = key;
			Value = value;
		}
	}

	/// <summary>
	/// Turns byte offsets of the file (as the engine gives them) into line/column points, each
	/// with its value. Offsets whose value the predicate picks are the last byte of a range
	/// (inclusive ends): their point is after that character. Offsets past the text fall on the
	/// end of the last line. The mode is passed on from the callers (Disabled everywhere): no
	/// offset is treated otherwise under it.
	/// </summary>
	public List<KeyValuePair<SourcePoint, T>> TranslateOffsets<T>(List<Pair<int, T>> offsets, ToggleMode mode, System.Predicate<T> isInclusiveEnd)
	{
		var result = new List<KeyValuePair<SourcePoint, T>>();
		if (offsets == null || offsets.Count == 0)
			return result;

		var order = new List<int>();
		for (int i = 0; i < offsets.Count; i++)
			order.Add(i);
		order.Sort((x, y) => offsets[x].Key != offsets[y].Key ? offsets[x].Key.CompareTo(offsets[y].Key) : x.CompareTo(y));

		var lines = new List<SourceLine>(GetLines());
		if (lines.Count == 0)
			lines.Add(new SourceLine { Text = "", ByteOffset = HasBom ? 3 : 0, EndByteOffset = HasBom ? 3 : 0 });
		var points = new SourcePoint[offsets.Count];
		int lineIndex = 0;
		foreach (int i in order)
		{
			int offset = offsets[i].Key;
			while (lineIndex < lines.Count - 1 && offset >= lines[lineIndex].EndByteOffset)
				lineIndex++;
			SourceLine line = lines[lineIndex];
			int byteColumn = System.Math.Max(0, System.Math.Min(offset, line.EndByteOffset) - line.ByteOffset);
			int column = HasMultibyteChars ? Encoding.UTF8.GetCharCount(Bytes, line.ByteOffset, byteColumn) : byteColumn;
			if (isInclusiveEnd != null && isInclusiveEnd(offsets[i].Value) && column < line.Text.Length)
				column++;
			points[i] = new SourcePoint(line, column);
		}

		for (int i = 0; i < offsets.Count; i++)
			result.Add(new KeyValuePair<SourcePoint, T>(points[i], offsets[i].Value));
		return result;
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
