using System.Collections.Generic;

/// <summary>
/// Splits a printf format string into literal text and conversion specifications; joining the
/// elements' Text gives the original string back.
/// </summary>
public static class FormatStringTokenizer
{
	public struct Element
	{
		public readonly string Text;

		/// <summary>
		/// A conversion that consumes an argument ("%d", "%-8.3f"); "%%" and plain text are not.
		/// </summary>
		public readonly bool IsEscapeSequence;

		/// <summary>
		/// The width or precision is "*", so the conversion consumes one more argument before its
		/// value.
		/// </summary>
		public readonly bool TakesTwoArguments;

		public Element(string text, bool isEscapeSequence, bool takesTwoArguments)
		{
			Text = text;
			IsEscapeSequence = isEscapeSequence;
			TakesTwoArguments = takesTwoArguments;
		}

		public override string ToString() => Text;
	}

	const string Flags = "-+ #0'";
	const string LengthModifiers = "hlLqjzt";
	const string Conversions = "diouxXeEfFgGaAcspn";

	public static Element[] Tokenize(string format)
	{
		List<Element> result = new List<Element>();
		int literalStart = 0, i = 0;
		while (i < format.Length)
		{
			if (format[i] != '%')
			{
				i++;
				continue;
			}

			int end = ParseSpecification(format, i, out bool isConversion, out bool hasStar);
			if (end < 0)
			{
				// A '%' that starts no valid specification (or one cut off by the end of the
				// string) stays part of the literal text.
				i++;
				continue;
			}

			if (!isConversion)
			{
				// "%%" prints a percent sign and belongs to the surrounding text.
				i = end;
				continue;
			}

			if (i > literalStart)
				result.Add(new Element(format.Substring(literalStart, i - literalStart), false, false));
			result.Add(new Element(format.Substring(i, end - i), true, hasStar));
			i = literalStart = end;
		}

		if (literalStart < format.Length)
			result.Add(new Element(format.Substring(literalStart), false, false));
		return result.ToArray();
	}

	/// <summary>
	/// Returns the index just past the specification starting at '%', or -1 when no conversion
	/// character ends it.
	/// </summary>
	static int ParseSpecification(string format, int start, out bool isConversion, out bool hasStar)
	{
		isConversion = false;
		hasStar = false;
		int i = start + 1;
		if (i < format.Length && format[i] == '%')
			return i + 1;

		while (i < format.Length && Flags.IndexOf(format[i]) >= 0)
			i++;
		i = SkipNumberOrStar(format, i, ref hasStar);
		if (i < format.Length && format[i] == '.')
			i = SkipNumberOrStar(format, i + 1, ref hasStar);
		while (i < format.Length && LengthModifiers.IndexOf(format[i]) >= 0)
			i++;

		if (i >= format.Length)
			return -1;
		// An unknown conversion character still ends the specification, as printf reads it.
		isConversion = Conversions.IndexOf(format[i]) >= 0 || char.IsLetter(format[i]);
		if (!isConversion)
			return -1;
		return i + 1;
	}

	static int SkipNumberOrStar(string format, int i, ref bool hasStar)
	{
		if (i < format.Length && format[i] == '*')
		{
			hasStar = true;
			return i + 1;
		}
		while (i < format.Length && char.IsDigit(format[i]))
			i++;
		return i;
	}
}
