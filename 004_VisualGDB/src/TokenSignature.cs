/*
 * Parses a C++ declaration string into signature parts (modifiers, plain tokens, the declared name
 * and parenthesized parameter lists), lets callers rename that name, and renders the parts back as
 * indented lines. Parse walks the lexer's tokens once and hands each "(" to
 * BracketedPart.ParseBracketed, which reads the same enumerator up to the matching ")". Format
 * builds a SignatureWriter and has each part write itself into it. The writer records the column
 * after each open parenthesis, so wrapped parameters can line up under it. NameHelpers separately
 * compares and rewrites identifiers, ignoring prefixes, underscores and case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;
using System.Collections;
using CppProjectEngine.Settings;

internal static class NameHelpers
{
	/// <summary>
	/// Examples: "__x" becomes "x", "m_count" becomes "count", and "a_" stays as is because it is
	/// shorter than three characters; null or empty input gives "".
	/// </summary>
	public static string StripPrefix(string s)
	{	//These naming conventions are mostly applicable to local variables which should not start with underscore. However, we'll strip any leading underscores from any names for simplicity.
		if (string.IsNullOrEmpty(s))
			return "";

		if (s[0] == '_')
			return s.TrimStart('_');

		if (s.Length >= 3 && s[1] == '_')		//This is a global variables or static class variable, which should have prefix.
			return s.Substring(2);
		
		return s;
	}
	/// <summary>
	/// Example: "m_item_count" and "ItemCount" both reduce to "itemcount" after stripping and
	/// underscore removal, so they compare equal.
	/// </summary>
	public static bool NamesEqual(string s1, string s2)
	{
		s1 = StripPrefix(s1);
		s2 = StripPrefix(s2);

		s1 = s1.Replace("_", "");
		s2 = s2.Replace("_", "");

		return StringComparer.InvariantCultureIgnoreCase.Compare(s1, s2) == 0;
	}

	/// <summary>
	/// Only the first character's case changes, and any other case value leaves it untouched.
	/// Example: "m_value" with prefix "p", Uppercase and stripping gives "pValue"; an empty name
	/// gives the prefix alone.
	/// </summary>
	public static string PrefixWithCase(string s, string prefixIfNonEmpty, CppLanguageServiceSettings.IdentifierCase identifierCase, bool stripUnderscore)
	{
		if (stripUnderscore)
			s = StripPrefix(s);
		if (s.Length > 0)
		{
			if (identifierCase == CppLanguageServiceSettings.IdentifierCase.Uppercase)
				s = char.ToUpper(s[0]) + s.Substring(1);
			else if (identifierCase == CppLanguageServiceSettings.IdentifierCase.Lowercase)
				s = char.ToLower(s[0]) + s.Substring(1);
		}
		return prefixIfNonEmpty + s;
	}
}

public class TokenSignature
{
	public readonly SignaturePart[] Parts;
	/// <summary>
	/// Set from whether the source text contains '\n', not from the parsed parts.
	/// </summary>
	public readonly bool HasNewlines;

	public TokenSignature(List<SignaturePart> chunks, bool needsWrappingLine)
	{
		Parts = chunks.ToArray();
		HasNewlines = needsWrappingLine;
	}

	/// <summary>
	/// True for a list such as "(int a, int b)", where a single BracketedPart holds two entries.
	/// </summary>
	public bool HasMultipleBracketArgs
	{
		get
		{
			if (Parts == null)
				return false;
			foreach (var ch in Parts)
				if (ch is BracketedPart && (ch as BracketedPart).Items.Length > 1)
					return true;
			return false;
		}
	}

	/// <summary>
	/// Returns null on an unbalanced parameter list, on any exception, on "{" when shouldEndWithApi
	/// is set, or on "=" when shouleEndWithConstVol is set. When a flag is clear, the matching
	/// token just ends parsing and keeps the parts read so far.
	/// </summary>
	public static TokenSignature Parse(string s, SourceCoordinates sourceLocation, string declrName, bool shouldEndWithApi, bool shouleEndWithConstVol)
	{
		try
		{
			Lexer lexer = new Lexer(null, false);
			List<SignaturePart> lst = new List<SignaturePart>();
			bool lastMightBeClass = false;

			using (IEnumerator<LexerExtensions.TokenInfo> e = LexerExtensions.EnumerateTokens(lexer, LexerExtensions.SplitLines(lexer, s, 0, int.MaxValue), true, true).GetEnumerator())
			{
				while (e.MoveNext())
				{
					LexerExtensions.TokenInfo tok = e.Current;
					if (tok.Value == "{")
					{
						if (!shouldEndWithApi)
							break;
						return null;
					}
					if (tok.Value == "(")
					{
						var br = BracketedPart.ParseBracketed(e);
						if (br == null)
							return null;			//Someting's wrong

						lst.Add(br);
						// A token after a parameter list is never treated as following "::".
						lastMightBeClass = false;
					}
					else if (tok.Value == "override" || tok.Value == "virtual" || tok.Value == "static")
						lst.Add(new ModifierPart() { Keyword = tok.Value, Leading = tok.Prefix });
					else
					{
						if (tok.Value == "=")
						{
							if (!shouleEndWithConstVol)
								break;
							return null;
						}

						SourceCoordinates location = SourceCoordinates.Invalid;
						if (tok.Line != null)
						{
							// Only the first line is offset by the caller's column. Example: for a
							// source at (10, 4), a token starting at 6 on line offset 0 maps to
							// (10, 10), and one starting at 3 on line offset 2 maps to (12, 3).
							if (tok.Line.Offset == 0)
								location = new SourceCoordinates(sourceLocation.Line, sourceLocation.CharOffset + tok.Token.Start);
							else
								location = new SourceCoordinates(sourceLocation.Line +  tok.Line.Offset, tok.Token.Start);
						}

						if (tok.Value == declrName)
						{
							// A "~" right before the name is dropped, so "~Foo" becomes a single
							// NamePart and a later rename will not output the tilde.
							if (lst.Count > 0 && lst[lst.Count - 1] is TokenPart && (lst[lst.Count - 1] as TokenPart).Text == "~")
								lst.RemoveAt(lst.Count - 1);
							lst.Add(new NamePart() {Location = location, Text = tok.Value});
						}
						else
							lst.Add(new TokenPart() { Text = tok.Value, IsIdentifier = !lastMightBeClass && tok.Token.Type == Lexer2.TokenType.Identifier, Location = location, Leading = tok.Prefix});

						// The token after "::" gets IsIdentifier false.
						lastMightBeClass = tok.Value == "::";	//This means that class might be next.
					}
				}
			}

			return new TokenSignature(lst, s.Contains("\n"));
		}
		catch
		{
			return null;
		}
	}
	/// <summary>
	/// The first NewLine commits the line holding only the indentation text as the first entry
	/// returned by GetLines. indentOptions.Prefix is used for continuation indentation.
	/// </summary>
	public SignatureWriter Format(PathUtilities2 currentFileContext, bool requireLineWrapping, IndentOptions indentOptions, OutputMode forceChunk, string indentation = "")
	{
		var snippet = new SignatureWriter(indentOptions.Prefix, currentFileContext.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation, indentation);
		snippet.NewLine();

		foreach (var ch in Parts)
			ch.WriteTo(snippet, requireLineWrapping, forceChunk);

		return snippet;
	}

	public void SetName(string newName)
	{
		foreach (var ch in Parts)
			if (ch is NamePart)
				(ch as NamePart).Text = newName;
	}
	/// <summary>
	/// Example: prepending "Outer::" turns the name "Run" into "Outer::Run".
	/// </summary>
	public void PrependName(string preceeding)
	{
		foreach (var ch in Parts)
			if (ch is NamePart)
				(ch as NamePart).Text = preceeding + (ch as NamePart).Text;
	}

	public abstract class SignaturePart
	{
		public abstract void WriteTo(SignatureWriter snippet, bool requireLineWrapping, OutputMode forceChunk);
	}

	public class TokenPart : SignaturePart
	{
		public SourceCoordinates Location;
		public string Text;
		public string Leading;
		public bool IsIdentifier;

		public override string ToString()
		{
			return Text;
		}

		public override void WriteTo(SignatureWriter snippet, bool requireLineWrapping, OutputMode forceChunk)
		{
			snippet.Append(Leading, Text);
		}
	}

	public class ModifierPart : SignaturePart
	{
		public string Keyword;
		public string Leading;

		public override string ToString()
		{
			return "(" + Keyword + ")";
		}

		public override void WriteTo(SignatureWriter snippet, bool requireLineWrapping, OutputMode forceChunk)
		{
			// Modifiers such as "static" are left out in Brief mode.
			if (forceChunk != OutputMode.Brief)
				snippet.Append(Leading, Keyword);
		}
	}

	public class BracketedPart : SignaturePart
	{
		public readonly ParameterEntry[] Items;

		public BracketedPart(List<ParameterEntry> lst) { Items = lst.ToArray(); }

		public override string ToString() { return "(bracketed expression)"; }

		public override void WriteTo(SignatureWriter snippet, bool requireLineWrapping, OutputMode forceChunk)
		{
			snippet.OpenParen('(');
			for (int i = 0; i < Items.Length; i++)
			{
				if (i > 0)
				{
					snippet.Append("", ", ");
					if (requireLineWrapping)
						snippet.NewLine();
				}
				snippet.Append(null, Items[i].Declaration);
				if (!string.IsNullOrEmpty(Items[i].DefaultValue))
					snippet.Append(" ", string.Format("/* = {0} */", Items[i].DefaultValue));
			}
			snippet.CloseParen(')');
		}

		/// <summary>
		/// Called just after "(" has been consumed. brackets counts nested "(" and "[", and the
		/// unmatched ")" ends the list. Commas and "=" split entries only at depth zero, so in
		/// "(T&lt;int, int&gt; b = 3)" the inner comma stays in the declaration and "3" becomes the
		/// default. "()" gives no entries.
		/// </summary>
		internal static BracketedPart ParseBracketed(IEnumerator<LexerExtensions.TokenInfo> e)
		{
			List<ParameterEntry> lst = new List<ParameterEntry>();
			var curr = new ParameterEntry();
			bool inDefaultValue = false;

			int brackets = 0;
			int angleBrackets = 0;

			while (e.MoveNext())
			{
				var tok = e.Current;

				switch (tok.Value)
				{
					case "(":
					case "[": brackets++; break;
					case "<": angleBrackets++; break;
					case "]":
						brackets--;
						if (brackets < 0)
							return null;
						break;
					case ")":
						brackets--;
						if (brackets < 0)
						{
							if (curr.Declaration != null)
								lst.Add(curr);
							return new BracketedPart(lst);
						}
						break;
					case ">":
						angleBrackets--;
						if (angleBrackets < 0)
							angleBrackets = 0;
						break;
					case ",":
						if (angleBrackets == 0 && brackets == 0)
						{
							lst.Add(curr);
							curr = new ParameterEntry();
							inDefaultValue = false;
							continue;
						}
						break;
					case "=":
						if (angleBrackets == 0 && brackets == 0)
						{
							inDefaultValue = true;
							continue;
						}
						break;
				}

				// The first token of a declaration or default is stored without its leading
				// whitespace, and later tokens keep theirs.
				if (inDefaultValue)
				{
					if (curr.DefaultValue == null)
						curr.DefaultValue = tok.Value;
					else
						curr.DefaultValue += tok.Prefix + tok.Value;
				}
				else if (curr.Declaration == null)
					curr.Declaration = tok.Value;
				else
					curr.Declaration += tok.Prefix + tok.Value;
			}

			return null;	//No closing element
		}

		public struct ParameterEntry
		{
			public string Declaration;
			public string DefaultValue;
		};
	}

	public class NamePart : SignaturePart
	{
		public SourceCoordinates Location;
		public string Text;
		public override string ToString() { return "(name token)"; }
		/// <summary>
		/// The space is dropped when the name starts a line.
		/// </summary>
		public override void WriteTo(SignatureWriter snippet, bool requireLineWrapping, OutputMode forceChunk) { snippet.Append(" ", Text); }
	}

	/// <summary>
	/// lines holds finished lines and curr the line being built. parentheses holds, for each open
	/// "(", its column measured without FirstLine.
	/// </summary>
	public class SignatureWriter
	{
		readonly string IndentationString;
		readonly bool EnableParenthesisBasedIndentation;
		readonly string FirstLine;
		bool lastLineEmpty = true;
		List<string> lines = new List<string>();
		bool addedNewLineAtTheEnd;
		StringBuilder curr = new StringBuilder();
		int indentationLevel;
		Stack<int> parentheses = new Stack<int>();

		public SignatureWriter(string indentationString, bool enableParenthesisBasedIndentation, string firstLine) { IndentationString = indentationString; EnableParenthesisBasedIndentation = enableParenthesisBasedIndentation; FirstLine = firstLine; if (FirstLine != null) curr.Append(FirstLine); }

		public void Append(string whitespace, string token)
		{
			// At the start of a line the token is added without whitespace. Elsewhere any
			// non-empty whitespace becomes a single space, and null or "" adds nothing.
			if (lastLineEmpty)
			{
				curr.Append(token);
				lastLineEmpty = false;
			}
			else
			{
				if (!string.IsNullOrEmpty(whitespace))
					whitespace = " ";
				curr.Append(whitespace + token);
			}
		}

		/// <summary>
		/// Inside parentheses the new line is padded to the recorded column, or gets one
		/// IndentationString if parenthesis-based indentation is off. Outside them it gets one
		/// IndentationString per indentation level.
		/// </summary>
		public void NewLine()
		{
			lines.Add(curr.ToString());
			curr.Length = 0;
			if (FirstLine != null)
				curr.Append(FirstLine);
			lastLineEmpty = true;
			if (parentheses.Count > 0)
			{
				if (EnableParenthesisBasedIndentation)
					curr.Append(new string(' ', parentheses.Peek()));
				else
					curr.Append(IndentationString);
			}
			else if (indentationLevel > 0)
			{
				for (int i = 0; i < indentationLevel; i++)
					curr.Append(IndentationString);
			}
		}
		public void OpenParen(char ch)
		{
			curr.Append(ch);
			// FirstLine is subtracted because NewLine puts it back before padding. Example: with
			// FirstLine of four spaces, "    void f(" pushes 7, so continuation lines start with
			// the four spaces plus 7 more.
			if (!string.IsNullOrEmpty(FirstLine) && curr.ToString().StartsWith(FirstLine))
				parentheses.Push(curr.Length - FirstLine.Length);
			else
				parentheses.Push(curr.Length);
		}

		public void CloseParen(char ch)
		{
			curr.Append(ch);
			parentheses.Pop();
		}

		public string[] GetLines()
		{
			// The current line is flushed only once, so repeated calls return the same array
			// contents.
			if (!addedNewLineAtTheEnd)
			{
				lines.Add(curr.ToString());
				curr.Length = 0;
				if (FirstLine != null)
					curr.Append(FirstLine);
				addedNewLineAtTheEnd = true;
			}
			return lines.ToArray();
		}
		public void Indent() { indentationLevel++; }
		public void Unindent() { indentationLevel = Math.Max(indentationLevel - 1, 0); }
	}

	public enum OutputMode
	{
		Full = 0,
		Brief = 1
	}
}
