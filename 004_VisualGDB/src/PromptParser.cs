using System.Collections.Generic;

/// <summary>
/// Reads the @-references of an AI prompt ("see @main.c and @ParseArgs") and its code fences.
/// A reference starts with '@' at the start of the text or after whitespace (so an address such as
/// "a@b" is none), and its name runs over the characters SkipReferenceName accepts; punctuation
/// that ends a sentence after the name ("@main.c.") is not part of it.
/// </summary>
public static class PromptParser
{
	const string Fence = "```";

	/// <summary>
	/// A reference in the text: its name without the '@' (the key the prompt's references are
	/// kept under) and the columns of the whole "@name" (End excluded).
	/// </summary>
	public class ParsedReference
	{
		public readonly string Key;
		public readonly int Start;
		public readonly int End;

		public ParsedReference(string key, int start, int end)
		{
			Key = key;
			Start = start;
			End = end;
		}
	}

	static bool IsNameCharacter(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '-' || c == ':' || c == '/' || c == '\\' || c == '+' || c == '#' || c == '~';

	static bool IsTrailingPunctuation(char c) => c == '.' || c == ':' || c == '-';

	/// <summary>
	/// Moves position past the name characters that start there.
	/// </summary>
	public static void SkipReferenceName(string text, ref int position)
	{
		while (position < text.Length && IsNameCharacter(text[position]))
			position++;
	}

	public static List<ParsedReference> ParseReferences(string text)
	{
		var result = new List<ParsedReference>();
		if (text == null)
			return result;

		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != '@' || (i > 0 && !char.IsWhiteSpace(text[i - 1])))
				continue;

			int end = i + 1;
			SkipReferenceName(text, ref end);
			while (end > i + 1 && IsTrailingPunctuation(text[end - 1]))
				end--;
			if (end > i + 1)
				result.Add(new ParsedReference(text.Substring(i + 1, end - i - 1), i, end));
			i = end - 1;
		}
		return result;
	}

	/// <summary>
	/// A line that opens or closes a fenced code block (``` with an optional language after it).
	/// </summary>
	public static bool IsFenceLine(string line)
	{
		return line != null && line.TrimStart().StartsWith(Fence);
	}
}
