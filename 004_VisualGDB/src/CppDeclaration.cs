/*
 * Splits a C++ declaration expression into a leading type prefix and comma-separated declarator
 * parts, each with a name, optional group list, initializer and suffix range. TokenCursor first
 * flattens the nested expression into one token list and then keeps a single read position. Parse
 * drives that position through FindTypeEnd, ReadPart, SkipGroups, FindToken and Advance, and each
 * returned index becomes the end bound of a TokenRange. BuildName turns a token run back into a
 * name string, and TokenRange maps a run to source coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;
using CppEngine.Statements;

public class CppDeclaration
{
	public readonly DeclarationPart[] Parts;
	public readonly TokenRange NameRange;

	private static bool IsQualifier(string s)
	{
		return s == "." || s == "::" || s == "->";
	}

	public CppDeclaration(TokenRange prefix, List<DeclarationPart> items)
	{
		NameRange = prefix;
		Parts = items.ToArray();
	}

	public static CppDeclaration Parse(ExpressionStatement type)
	{
		TokenCursor cursor = new TokenCursor(type.type);

		// FindTypeEnd returns the index just past the type prefix, for example 1 for "int x", or
		// -1 when sizeof, typeof, __attribute__ or decltype is not followed by a group.
		int i = cursor.FindTypeEnd();

		if (i == -1)
			return null;
		TokenRange prefix = new TokenRange(cursor.tokens, 0, i);

		// When a group follows the prefix directly, the prefix is taken to be the declarator name
		// itself, so parsing restarts at token 0 with an empty prefix and that word gets the
		// parameter list.
		if (
			i < cursor.tokens.Count &&
			cursor.tokens[i] is ExpressionNode)
		{
			prefix = new TokenRange(cursor.tokens, 0, 0);
			i = 0;
			cursor.Seek(0);
		}

		List<DeclarationPart> parts = new List<DeclarationPart>();

		while (cursor.HasMore)
		{
			int start = i;

			// ReadPart stops before a group or at a ',' or '=', so the name range excludes any
			// parameter list or initializer.
			i = cursor.ReadPart();
			if (i < 0)
				return null;

			DeclarationPart item = new DeclarationPart(new TokenRange(cursor.tokens, start, i));

			ExpressionNode group = cursor.Current as ExpressionNode;
			if (group != null)
			{
				start = i;
				// Consecutive groups are consumed together, for example "[4][8]", but only a first
				// group that opens with '(' marks a real parameter list.
				i = cursor.SkipGroups();
				if (i < 0)
					return null;
				item.ParameterList = new TokenRange(cursor.tokens, start, i);

				item.HasParameterList = (group.OpeningChar == '(');

				// Trailing const, volatile or __attribute__(...) after the groups are skipped and
				// end up in no range.
				cursor.SkipQualifiers();
			}

			OperatorSpacingRule op = cursor.Current as OperatorSpacingRule;
			if (
				(op != null) &&
			    op.FirstToken.Text == "=")
			{
				// The '=' itself is left out. The initializer runs up to the next comma, or to the
				// end of the tokens when FindToken finds none.
				start = cursor.Advance();
				i = cursor.FindToken(",");
				if (i < 0)
					return null;
				item.Initializer = new TokenRange(cursor.tokens, start, i);
			}
			else 
			if (
				(cursor.Current is Validator) ||
				(cursor.Current is BraceBlock))
			{
				// A Validator or BraceBlock token is taken as a one-token initializer.
				start = i;
				i = cursor.Advance();
				item.Initializer = new TokenRange(cursor.tokens, start, i);
			}

			start = i;
			// Skips ahead to the next comma and moves past it so the next part starts clean. i
			// moves only when a comma is found, so Suffix is recorded only in that case and then
			// ends just after the comma.
			while (true)
			{
				Expression current = cursor.Current;
				if (current == null)
					break;

				OperatorSpacingRule separator = current as OperatorSpacingRule;
				string text;
				if (current is OperatorSpacingRule)
					text = separator.FirstToken.Text;
				else
					text = null;
				if (text == ",")
				{
					i = cursor.Advance();
					break;
				}

				cursor.Advance();
			}

			if (i != start)
				item.Suffix = new TokenRange(cursor.tokens, start, i);

			parts.Add(item);
		}

		return new CppDeclaration(prefix, parts);
	}

	/// <summary>
	/// Builds a name by keeping the last word token in a run. Given "unsigned int", the second word
	/// clears the first. Qualifiers "::", ".", "-&gt;" and "~" are appended, so "A::B" stays whole.
	/// A '*' or '&amp;' after a word clears it, and any other operator or token after a word ends
	/// the scan, so "x[4]" and "x = 5" both yield "x".
	/// </summary>
	public static string BuildName(IEnumerable<SpacingRuleBase> items)
	{
		StringBuilder sb = new StringBuilder();

		bool lastWasName = false;
		foreach (SpacingRuleBase item in items)
		{
			// A TemplateArgumentNode short-circuits the whole scan and returns "operator" followed
			// by its last token's text.
			TemplateArgumentNode operatorNode = item as TemplateArgumentNode;
			if (operatorNode != null)
				return "operator" + operatorNode.LastToken.Text;

			NumericLiteralRule literal = item as NumericLiteralRule;
			if (literal != null)
			{
				if (lastWasName)
					sb.Length = 0;

				sb.Append(literal.FirstToken.Text);
				lastWasName = true;
				continue;
			}
			OperatorSpacingRule op = item as OperatorSpacingRule;
			if (op != null)
			{
				string text = op.FirstToken.Text;
				if (IsQualifier(text) || text == "~")
					sb.Append(text);
				else if (text == "*" || text == "&")
				{
					if (lastWasName)
						sb.Length = 0;
				}
				else
					if (lastWasName)
						break;

				lastWasName = false;
				continue;
			}
			if (lastWasName)
				break;
			lastWasName = false;

			ExpressionNode group = item as ExpressionNode;
			if (group != null)
			{
				// Groups not opened by '(' are skipped. A '(' group returns the name built from
				// its contents, so "(*fn)" yields "fn".
				if (group.OpeningChar != '(')
					continue;
				TokenCursor cursor = new TokenCursor(group.Inner);
				string name = new TokenRange(cursor.tokens, 0, cursor.tokens.Count).GetText();
				return name;
			}
		}

		if (sb.Length > 0)
			return sb.ToString();
		return null;
	}

	public static string GetName(Expression fieldType)
	{
		NumericLiteralRule literal = fieldType as NumericLiteralRule;
		if (literal != null)
			return literal.FirstToken.Text;

		ExpressionList list = fieldType as ExpressionList;
		if (list != null)
			return BuildName(list.Items);
		return null;
	}

	/// <summary>
	/// Cuts the expression into consecutive ReadPart ranges. Because a leading comma is consumed as
	/// its own part, "a, b" becomes three ranges: "a", ",", "b".
	/// </summary>
	public static TokenRange[] SplitRanges(Expression expression)
	{
		TokenCursor cursor = new TokenCursor(expression);

		int i = 0;

		List<TokenRange> ranges = new List<TokenRange>();
		while (cursor.HasMore)
		{
			int end = cursor.ReadPart();

			if (end < 0)
				break;

			ranges.Add(new TokenRange(cursor.tokens, i, end));
			i = end;
		}

		return ranges.ToArray();
	}

	public class TokenRange
	{
		private List<SpacingRuleBase> m_Tokens;
		private int m_First;
		private int m_End;

		public SourceCoordinates Start
		{
			get { return GetEnd(m_First, false); }
		}

		public SourceCoordinates End
		{
			get { return GetEnd(m_End - 1, true); }
		}

		/// <summary>
		/// Start uses the first token's start and End uses the last included token's end. An index
		/// TryGet resolves to null gives SourceCoordinates.Invalid.
		/// </summary>
		private SourceCoordinates GetEnd(int index, bool before)
		{
			SpacingRuleBase tryGet = DataExtensions.TryGet(m_Tokens, index);

			if (tryGet == null)
				return SourceCoordinates.Invalid;
			if (!before)
				return tryGet.FirstToken.Start;

			return tryGet.LastToken.End;
		}

		public TokenRange(List<SpacingRuleBase> items, int first, int lastPlusOne)
		{
			m_Tokens = items;
			m_First = first;
			// The end bound is clamped to the list length, so a cursor index past the end still
			// yields a usable range.
			m_End = Math.Min(lastPlusOne, items.Count);
		}

		public bool StartsWithGroup
		{
			get
			{
				return (DataExtensions.TryGet(m_Tokens, m_First) is ExpressionNode);
			}
		}

		public string GetText()
		{
			return BuildName(m_Tokens.Skip(m_First).Take(m_End - m_First));
		}

		public override string ToString()
		{
			return GetText();
		}
	}

	public struct DeclarationPart
	{
		public readonly TokenRange Name;
		public bool HasParameterList;
		public TokenRange ParameterList;
		public TokenRange Initializer;
		public TokenRange Suffix;

		public DeclarationPart(TokenRange name)
		{
			Name = name;
			HasParameterList = false;
			Suffix = null;
			ParameterList = Initializer = null;
		}

		public SourceCoordinates Coordinates
		{
			// Reports the end of the last piece present, checking Suffix, then Initializer, then
			// ParameterList, then Name.
			get { return (Suffix ?? Initializer ?? ParameterList ?? Name).End; }
		}

		public override string ToString()
		{
			return Name.ToString();
		}
	}

	/// <summary>
	/// Holds the flattened token list and one shared read position. Every reader method starts
	/// where the previous one stopped, so Parse depends on the order of calls.
	/// </summary>
	private class TokenCursor
	{
		private int m_Position;

		public readonly List<SpacingRuleBase> tokens = new List<SpacingRuleBase>();

		public TokenCursor(Expression expression)
		{
			Collect(expression);
		}

		public void Seek(int position = 0)
		{
			m_Position = position;
		}

		/// <summary>
		/// ScopedName nodes add only their Scope and Groups, not themselves. Expressions that are
		/// neither lists nor SpacingRuleBase tokens are dropped.
		/// </summary>
		private void Collect(Expression expression)
		{
			ExpressionList list = expression as ExpressionList;
			if (list != null)
			{
				foreach (SpacingRuleBase item in list.Items)
					Collect(item);

				return;
			}

			ScopedName scoped = expression as ScopedName;
			if (scoped != null)
			{
				if (scoped.Scope != null)
					Collect(scoped.Scope);

				if (scoped.Groups != null)
				{
					foreach (ExpressionNode group in scoped.Groups)
						Collect(group);
				}
			}
			else
			{
				SpacingRuleBase token = expression as SpacingRuleBase;
				if (token != null)
					tokens.Add(token);
			}
		}

		private static bool IsSizeModifier(string text)
		{
			return text == "unsigned" || text == "signed" || text == "long" || text == "short";
		}

		private static bool IsBuiltinType(string text)
		{
			return text == "int" || text == "double" || text == "float" || text == "char" || text == "wchar_t";
		}

		/// <summary>
		/// Walks the type prefix: const, static, constexpr, mutable and volatile are skipped, and
		/// operator tokens reset the previous word so "A::B x" keeps "A::B". A second word ends the
		/// type unless a size modifier precedes a size modifier or built-in type, so "unsigned long
		/// x" returns 2. Any other token kind stops the scan at its own index.
		/// </summary>
		public int FindTypeEnd()
		{
			string previous = null;

			for (; m_Position < tokens.Count; m_Position++)
			{
				NumericLiteralRule word = tokens[m_Position] as NumericLiteralRule;

				if (word != null)
				{
					string text = word.FirstToken.Text;

					if (text == "sizeof" || text == "typeof" || text == "__attribute__" || text == "decltype")
					{
						// The keyword must be followed by a group. The loop increment then steps
						// over that group.
						m_Position++;
						if (m_Position >= tokens.Count)
							return -1;

						if (tokens[m_Position] is ExpressionNode)
							previous = text;
						else
							return -1;
					}
					else
						if (
							text != "const" &&
							text != "static" &&
							text != "constexpr" &&
							text != "mutable" &&
							text != "volatile")
					{
						if (IsSizeModifier(previous))
						{
							if (IsSizeModifier(text) || IsBuiltinType(text))
							{
								previous = text;
								continue;
							}
						}

						if (previous != null)
							return m_Position;

						previous = text;
					}
				}
				else if (tokens[m_Position] is OperatorSpacingRule)
					previous = null;
				else
					break;
			}
			return m_Position;
		}

		/// <summary>
		/// Reads one declarator name, including a leading '~'. A group alone forms a one-token
		/// part. Otherwise it collects tokens, including '*' and '&amp;', until a group, ',' or
		/// '='; that separator is consumed only when it is the first token. Returns -1 once the
		/// tokens are exhausted.
		/// </summary>
		public int ReadPart()
		{
			int i = m_Position;

			if (m_Position >= tokens.Count)
				return -1;

			OperatorSpacingRule tilde = tokens[m_Position] as OperatorSpacingRule;
			if (tilde != null)
			{
				if (tilde.FirstToken.Text == "~")
					m_Position++;
			}

			if (tokens[m_Position] is ExpressionNode)
			{
				m_Position++;
				return m_Position;
			}

			while (m_Position < tokens.Count)
			{
				if (tokens[m_Position] is ExpressionNode)
					return m_Position;

				OperatorSpacingRule op = tokens[m_Position] as OperatorSpacingRule;
				if (op != null)
				{
					string text = op.FirstToken.Text;
					if (text != "*" && text != "&")
					{
						if (text == "," || text == "=")
						{
							if (m_Position == i)
								m_Position++;
							return m_Position;
						}
					}
				}

				m_Position++;
			}

			return m_Position;
		}

		public int SkipGroups()
		{
			while (m_Position < tokens.Count)
			{
				if (tokens[m_Position] is ExpressionNode)
				{
					m_Position++;
					continue;
				}

				return m_Position;
			}
			return m_Position;
		}

		/// <summary>
		/// Returns the index of the first operator token with the given text, or the token count
		/// when none remains.
		/// </summary>
		public int FindToken(string text)
		{
			while (m_Position < tokens.Count)
			{
				OperatorSpacingRule op = tokens[m_Position] as OperatorSpacingRule;
				if (op != null)
				{
					string text2 = op.FirstToken.Text;

					if (text2 == text)
						return m_Position;
				}

				m_Position++;
			}

			return m_Position;
		}

		public Expression Current
		{
			get { return DataExtensions.TryGet(tokens, m_Position); }
		}

		public bool HasMore
		{
			get { return m_Position < tokens.Count; }
		}

		/// <summary>
		/// Moves forward without a bounds check and returns the new position.
		/// </summary>
		public int Advance()
		{
			m_Position++;
			return m_Position;
		}

		public int SkipQualifiers()
		{
			while (m_Position < tokens.Count)
			{
				NumericLiteralRule word = tokens[m_Position] as NumericLiteralRule;
				if (word == null)
					break;

				string s = word.FirstToken.Text;
				if (s != "const" && s != "volatile")
				{
					// __attribute__ is skipped together with its following group. An __attribute__
					// with no group, or any other word, ends the skip.
					if (s == "__attribute__" && m_Position < tokens.Count - 1 && tokens[m_Position + 1] is ExpressionNode)
					{
						m_Position++;
					}
					else
						break;
				}

				m_Position++;
			}

			return m_Position;
		}
	}
}
