using System;
using System.Collections.Generic;
using System.Text;
using ClangEngine;

/// <summary>
/// A clang-format session in the C/C++ engine: it holds the text of a .clang-format
/// configuration and formats ranges of a file under it. Format returns the replacement texts and
/// their places separately; DecodeReplacements pairs them again.
/// </summary>
public class RemoteTextBuffer : RemoteObjectWithLease
{
	readonly ClangEngine.NativeEngine m_Engine;
	string m_Configuration;

	internal RemoteTextBuffer(ClangEngine.NativeEngine engine)
	{
		m_Engine = engine;
	}

	public void SetText(string configuration)
	{
		m_Configuration = configuration;
	}

	public bool IsReady() => m_Engine.IsFormatterAvailable;

	/// <summary>
	/// Formats length bytes of the UTF-8 text in data from offset. Returns the replacement texts
	/// (UTF-8, one after the other); replacements receives, per replacement, its byte offset, the
	/// byte length it replaces and the byte length of its text (three little-endian ints). cursor
	/// is a byte offset that moves with the edits.
	/// </summary>
	public byte[] Format(string fileName, byte[] data, int offset, int length, ref int cursor, ref byte[] replacements, int flags)
	{
		return m_Engine.Format(m_Configuration, fileName, data, offset, length, ref cursor, out replacements, flags);
	}

	public static IEnumerable<Replacement> DecodeReplacements(byte[] texts, byte[] replacements)
	{
		int textOffset = 0;
		for (int i = 0; i + 12 <= replacements.Length; i += 12)
		{
			int textLength = BitConverter.ToInt32(replacements, i + 8);
			yield return new Replacement
			{
				Offset = BitConverter.ToInt32(replacements, i),
				Length = BitConverter.ToInt32(replacements, i + 4),
				Text = Encoding.UTF8.GetString(texts, textOffset, textLength),
			};
			textOffset += textLength;
		}
	}

	/// <summary>
	/// Length bytes from Offset are replaced by Text.
	/// </summary>
	public struct Replacement
	{
		public int Offset;
		public int Length;
		public string Text;

		public int End() => Offset + Length;
	}
}
