/*
 * Converts between JSON text and the JSONObject tree using the Lexer2 token stream. ParseDocument
 * tokenizes the whole text and hands the enumerator to ParseValue. ParseValue dispatches on the
 * current token: braces and brackets go to Dictionary.Parse and List.Parse, which call back into
 * ParseValue for each element, and other tokens become scalar values. ParseValue expects the
 * enumerator to sit on the value's first token and leaves it on the token after the value, which
 * the container parsers rely on. ParseIgnoringComments strips line comments before parsing, and
 * Escape and Unescape convert quoted string literals.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

public static class JsonReader
{
	internal static ZalmeZa.FileFormats.JSONObject ParseValue(IEnumerator<Lexer2.Token> tokenEnum, string line)
	{
		if (tokenEnum.Current.Type == Lexer2.TokenType.Bracket && line[tokenEnum.Current.Start] == '{')
			return ZalmeZa.FileFormats.JSONObject.Dictionary.Parse(tokenEnum, line);
		if (tokenEnum.Current.Type == Lexer2.TokenType.Bracket && line[tokenEnum.Current.Start] == '[')
			return ZalmeZa.FileFormats.JSONObject.List.Parse(tokenEnum, line);
		ZalmeZa.FileFormats.JSONObject result;
		if (tokenEnum.Current.Type == Lexer2.TokenType.StringLiteral)
		{
			result = new ZalmeZa.FileFormats.JSONObject.String()
			{
				Value = Unescape(line.Substring(tokenEnum.Current.Start, tokenEnum.Current.Length))
			};
		}
		else if (tokenEnum.Current.Type == Lexer2.TokenType.Identifier || tokenEnum.Current.Type == Lexer2.TokenType.Keyword)
		{
			var ident = line.Substring(tokenEnum.Current.Start, tokenEnum.Current.Length);
			ulong intv;
			// Only digit-led tokens are tried as integers, so "0x1F" parses as hex 31. A token
			// like "1.5" fails TryParseUInt64 and falls through to the double branch below.
			if (char.IsDigit(ident[0]) && TryParseUInt64(ident, out intv))
				result = new ZalmeZa.FileFormats.JSONObject.Int() { Value = (long)intv };
			else if (ident == "true" || ident == "false")
				result = new ZalmeZa.FileFormats.JSONObject.Bool() { Value = ident == "true" };
			else if (ident == "null")
				result = new ZalmeZa.FileFormats.JSONObject.Null();
			else
			{
				double dv;
				// Tokens that are not numbers or keywords fall back to double, which uses the
				// invariant culture. Anything else becomes a plain string, so unquoted words are
				// accepted.
				if (double.TryParse(ident, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out dv))
					result = new ZalmeZa.FileFormats.JSONObject.Float() { Value = dv };
				else
					result = new ZalmeZa.FileFormats.JSONObject.String() { Value = ident };
			}
		}
		else if (tokenEnum.Current.Type == Lexer2.TokenType.Operator && line[tokenEnum.Current.Start] == '-')
		{
			// The minus sign arrives as its own operator token. Step past it, parse the operand
			// recursively, then flip its sign, so "-3" becomes Int -3. Only Int and Float operands
			// can be negated.
			tokenEnum.MoveNext();
			result = ParseValue(tokenEnum, line);
			var ri = result as ZalmeZa.FileFormats.JSONObject.Int;
			if (ri != null)
				ri.Value = -ri.Value;
			else
			{
				var rf = result as ZalmeZa.FileFormats.JSONObject.Float;
				if (rf != null)
					rf.Value = -rf.Value;
				else
					throw new ParseException("Cannot negate " + result);
			}
			// Return here because the recursive ParseValue already advanced past the operand; the
			// shared MoveNext at the end would skip one token too many.
			return result;
		}
		else
			throw new ParseException("Unexpected JSON element: " + line.Substring(tokenEnum.Current.Start, tokenEnum.Current.Length) + " at position " + tokenEnum.Current.Start);

		// Move past the scalar token so the caller sees the following comma or closing bracket.
		tokenEnum.MoveNext();
		return result;
	}

	public static string Unescape(string arg)
	{
		// Only text wrapped in double quotes is unescaped. Null, empty or unquoted input is
		// returned unchanged.
		if (string.IsNullOrEmpty(arg) || arg[0] != '"' || arg[arg.Length - 1] != '"')
			return arg;
		return Regex.Unescape(arg.Substring(1, arg.Length - 2));
	}

	public static string Escape(string value)
	{
		var result = new StringBuilder();
		// Capacity is only a starting size; the builder still grows as escape sequences are
		// appended.
		result.Capacity = value.Length + 9;
		result.Append("\"");
		foreach (var c in value)
		{
			switch (c)
			{
				case '\b':
					result.Append("\\b");
					break;
				case '\f':
					result.Append("\\f");
					break;
				case '\n':
					result.Append("\\n");
					break;
				case '\r':
					result.Append("\\r");
					break;
				case '\t':
					result.Append("\\t");
					break;
				case '"':
					result.Append("\\\"");
					break;
				case '\\':
					result.Append("\\\\");
					break;
				default:
					result.Append(c);
					break;
			}
		}
		result.Append("\"");
		return result.ToString();
	}

	public static bool TryParseUInt64(string text, out ulong result)
	{
		if (text == null)
		{
			result = 0;
			return false;
		}

		// Anything after the first space is dropped, so "12 bytes" parses as 12.
		int space = text.IndexOf(' ');
		if (space != -1)
			text = text.Substring(0, space);

		if (text.StartsWith("0x"))
			return ulong.TryParse(text.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out result);
		else
			return ulong.TryParse(text, out result);
	}

	public static ZalmeZa.FileFormats.JSONObject ParseDocument(string text)
	{
		var ttt = Lexer2.TokenType.Whitespace;
		// Newlines are swapped one-for-one with spaces so the lexer sees a single line while token
		// offsets still match the original text, which is why ParseValue can take substrings from
		// text.
		var tokens = new Lexer2(null, null, false).Tokenize(text.Replace('\n', ' ').Replace('\r', ' '), ref ttt, 0);
		if (tokens == null)
			return null;
		using (var enumerator = ((IEnumerable<Lexer2.Token>)tokens).GetEnumerator())
		{
			// ParseValue reads Current, so the enumerator must first be positioned on the first
			// token.
			enumerator.MoveNext();
			return ParseValue(enumerator, text);
		}
	}

	public static ZalmeZa.FileFormats.JSONObject ParseIgnoringComments(string text)
	{
		var lexer = new Lexer2(null, null, false);
		string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.None);
		for (int i = 0; i < lines.Length; i++)
		{
			var tokenType = Lexer2.TokenType.Whitespace;
			// Each line is lexed on its own, starting from Whitespace state.
			foreach (var token in lexer.Tokenize(lines[i], ref tokenType, 0))
			{
				// A "//" inside a string literal is part of that token's text and does not match
				// here. The line is cut at the start of the first token that does begin with "//".
				if (token.GetText(lines[i]).StartsWith("//"))
				{
					lines[i] = lines[i].Substring(0, token.Start);
					break;
				}
			}
		}
		// Lines are rejoined with "\n", which ParseDocument then turns back into spaces.
		return ParseDocument(string.Join("\n", lines));
	}
}
