/*
 * Rebuilds an access chain of names, member, pointer or scope operators (".", "->", "::") and
 * index or call brackets from a token stream that runs backward from the chain's last token.
 * ExtractCallChain skips ahead to the first usable token, then calls ParsePart repeatedly on one
 * shared enumerator. Each call consumes the tokens of one part and reports through done whether
 * the stream ran out. Parts are gathered last-to-first and then reversed into source order, and
 * ChainExpression joins their texts or spans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalmeZa.Editor.Coordinates;

public static class CallChainParser
{
	public enum PartKind
	{
		None = 0,
		Identifier = 1,
		CallArguments = 2,
		MemberAccess = 3,
		IndexArguments = 4
	}

	public struct ChainPart
	{
		public PartKind Kind;
		public SourceCoordinates Start;
		public SourceCoordinates End;
		public string Text;
		public bool ContainsCall;
		/// <summary>
		/// For a member access, this holds the identifier's own start while Start is moved back to
		/// the operator.
		/// </summary>
		public SourceCoordinates? OverrideStart;
		public SourceCoordinates EffectiveStart {
			get {
				return OverrideStart.HasValue?OverrideStart.Value:Start;
			}
		}
	}

	public class ChainExpression : ExpressionBase
	{
		public ChainPart[] Parts;
		public SourceCoordinates LastPartStart {
			get {
				if (Parts == null)
					return SourceCoordinates.Invalid;
				// On an empty array, LastOrDefault yields a default part, so this returns default
				// coordinates rather than Invalid.
				return Parts.LastOrDefault().EffectiveStart;
			}
		}
		public string GetText(bool rejectCalls = true)
		{
			if (Parts == null)
				return null;
			StringBuilder sb = new StringBuilder();
			foreach (var part in Parts)
			{
				// A part without text, or a part holding a nested call while rejectCalls is set,
				// makes the whole text null.
				if (part.Text == null || (part.ContainsCall && rejectCalls))
					return null;
				sb.Append(part.Text);
			}
			return sb.ToString();
		}
		public SourceRange GetRange()
		{
			if (Parts.Length == 0)
				return new SourceRange(SourceCoordinates.Invalid, SourceCoordinates.Invalid);
			// The range uses Start, so a member-access part counts from its operator.
			var start = Parts[0].Start;
			var end = Parts[Parts.Length - 1].End;
			return new SourceRange(start, end);
		}
		public override string ToString()
		{
			return GetText(false);
		}
		public override string Format(bool rejectCalls)
		{
			return GetText(rejectCalls);
		}
	}

	static ChainPart ParsePart(SyntaxSessions.SourceText source, IEnumerator<SyntaxSessions.ScanToken> enumerator, out bool done)
	{
		ChainPart res;
		SyntaxSessions.ScanToken token;
		if (
			(enumerator.Current.Token.Type == Lexer2.TokenType.Identifier || (enumerator.Current.Token.Type == Lexer2.TokenType.Keyword && source.GetText(enumerator.Current) == "this")))
		{
			res = new ChainPart();
			token = enumerator.Current;
			res.End = token.End;
			token = enumerator.Current;
			res.Start = token.Start;
			res.Text = source.GetText(enumerator.Current);
			res.Kind = PartKind.Identifier;
			var r = res;
			// Because tokens run backward, the next token is the one written before the
			// identifier. An operator there makes this a member access, so "." then "b" gives
			// ".b".
			done = !enumerator.MoveNext();
			if (!done && enumerator.Current.Token.Type == Lexer2.TokenType.Operator)
			{
				string name = source.GetText(enumerator.Current);
				if (name == "." || name == "->" || name == "::")
				{
					r.Text = name + r.Text;
					r.OverrideStart = r.Start;
					token = enumerator.Current;
					r.Start = token.Start;
					done = !enumerator.MoveNext();
					r.Kind = PartKind.MemberAccess;
				}
			}
			return r;
		}

		// Only a closing bracket can begin a part. Any other bracket yields a None part, which
		// stops the chain.
		if (enumerator.Current.Token.Type == Lexer2.TokenType.Bracket)
		{
			string bracket = source.GetText(enumerator.Current);
			string openingBracket;
			PartKind kind;
			if (bracket == "]")
			{
				openingBracket = "[";
				kind = PartKind.IndexArguments;
			}
			else if (bracket == ")")
			{
				openingBracket = "(";
				kind = PartKind.CallArguments;
			}
			else
			{
				done = false;
				return new ChainPart();
			}
			token = enumerator.Current;
			SourceCoordinates endCoords = token.End;
			StringBuilder sb = new StringBuilder(bracket);
			int depth = 0;
			bool needsClosing = false;
			bool containsCall = false;
			while (true)
			{
				if (!enumerator.MoveNext())
				{
					// Running out before the matching opening bracket yields a None part with done
					// set.
					done = true;
					return new ChainPart();
				}

				// An identifier read right after "(" is, in source order, a name directly before
				// that parenthesis, so the bracket contains a call, as in "[f(x)]".
				if (needsClosing && enumerator.Current.Token.Type == Lexer2.TokenType.Identifier)
					containsCall = true;

				string text = source.GetText(enumerator.Current);
				needsClosing = (text == "(");
				if (text.Length > 0)
				{
					// Tokens are prepended to rebuild source order, and the space keeps two
					// adjacent words from merging.
					if (Lexer2.IsIdentifierChar(text[text.Length - 1]) && sb.Length > 0 && Lexer2.IsIdentifierChar(sb[0]))
						sb.Insert(0, text + " ");
					else
						sb.Insert(0, text);
				}
				// Nested brackets of the same kind raise depth, so "[a[1]]" stops only at the
				// outer "[".
				if (text == bracket)
					depth++;
				else if (text == openingBracket)
				{
					if (depth == 0)
						break; else depth--;
				}
			}
			token = enumerator.Current;
			SourceCoordinates startCoords = token.Start;
			done = !enumerator.MoveNext();
			return new ChainPart() { Text = sb.ToString(), Start = startCoords, End = endCoords, Kind = kind, ContainsCall = containsCall };
		}

		done = false;
		return new ChainPart();
	}

	public static ChainExpression ExtractCallChain(SyntaxSessions.SourceText source, IEnumerable<SyntaxSessions.ScanToken> tokens, bool allowArrays = false)
	{
		using (var enumerator = tokens.GetEnumerator())
		{
			bool done = false;
			while (true)
			{
				// A stream with no identifier, no "this" and, when allowArrays is set, no bracket
				// yields null.
				if (!enumerator.MoveNext())
					return null;

				if ((enumerator.Current.Token.Type == Lexer2.TokenType.Keyword && source.GetText(enumerator.Current) == "this"))
					break;

				if (enumerator.Current.Token.Type == Lexer2.TokenType.Identifier)
					break;

				if (allowArrays && enumerator.Current.Token.Type == Lexer2.TokenType.Bracket)
					break;
			}

			List<ChainPart> l = new List<ChainPart>();
			while (!done)
			{
				ChainPart part = ParsePart(source, enumerator, out done);
				if (part.Kind == PartKind.None)
					break;

				l.Add(part);

				// The chain continues past member accesses and index brackets. With allowArrays it
				// also continues past call brackets and past an identifier whose call follows it.
				// Any other part is kept but ends the chain.
				if (part.Kind != PartKind.MemberAccess && part.Kind != PartKind.IndexArguments && (!allowArrays || part.Kind != PartKind.CallArguments &&
					   ( part.Kind != PartKind.Identifier || l.Count < 2 || l[l.Count - 2].Kind != PartKind.CallArguments)))
					break;
			}

			// Parts were gathered last-to-first, so reversing restores source order: ".y", "[0]",
			// "x" becomes "x[0].y".
			l.Reverse();

			if (l.Count > 0)
				return new ChainExpression() { Parts = l.ToArray() };

			return null;

		}
	}
}
