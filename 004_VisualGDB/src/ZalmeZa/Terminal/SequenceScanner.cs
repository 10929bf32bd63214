namespace ZalmeZa.Terminal
{
	/// <summary>
	/// Finds where the escape sequences of terminal output end.
	/// </summary>
	public static class SequenceScanner
	{
		/// <summary>
		/// Looks from start for the end of a string sequence (OSC): BEL or ESC \. Returns the index
		/// where the terminator starts and gives the index of its last character, or -1 while the
		/// text holds no terminator yet.
		/// </summary>
		public static int FindStringTerminator(string text, int start, out int terminatorEnd)
		{
			for (int i = start; i < text.Length; i++)
			{
				if (text[i] == '\a')
				{
					terminatorEnd = i;
					return i;
				}
				if (text[i] == '\x1B' && i + 1 < text.Length && text[i + 1] == '\\')
				{
					terminatorEnd = i + 1;
					return i;
				}
			}
			terminatorEnd = -1;
			return -1;
		}

		/// <summary>
		/// Looks from start (after ESC [) for the final character of a control sequence (0x40..0x7E
		/// after parameter and intermediate characters); -1 while the text holds none yet. A
		/// character that cannot stand in a sequence ends it too (the sequence is then unknown).
		/// </summary>
		public static int FindControlSequenceEnd(string text, int start)
		{
			for (int i = start; i < text.Length; i++)
			{
				char c = text[i];
				if (c < ' ' || c > '?')
					return i;
			}
			return -1;
		}
	}
}
