/*
 * Splits text into tokens one line at a time, so a token never spans two lines. A token is a run
 * of word characters, a run of other symbols, a single bracket character or a quoted string, and
 * whitespace is dropped. After the last line, CalculateParentheses pairs brackets with a stack and
 * writes each partner's index into PairIndex. It also sets the error flag for any unmatched or
 * mismatched bracket. FindNext and FindPrevious scan index ranges and use PairIndex to jump over
 * bracketed groups. The settings passed to the constructor fix the character classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class Tokenizer
{
	public interface ITokenizerSettings
	{
		string WordChars { get; }
		string OpenBrackets { get; }
		string CloseBrackets { get; }
	}

	public enum TokenKind
	{
		None,
		Word,
		DoubleQuoted,
		SingleQuoted,
		Symbol,
		Bracket,
		Space,
	}

	public class Token
	{
		public TokenKind Kind;
		public string Text;
		
		/// <summary>
		/// Stays -1 until CalculateParentheses pairs the bracket.
		/// </summary>
		private int pairIndex;
		public int PairIndex {
			get { return pairIndex; }
			set { pairIndex = value; }
		}

		public override string ToString()
		{
			if (Kind == TokenKind.Bracket)
				return String.Format("{0}: \"{1}\" ({2})", Kind, Text, PairIndex);
			else
				return String.Format("{0}: \"{1}\"", Kind, Text);
		}

		/// <summary>
		/// Each bracket is its own one-character token, so Text[0] is the whole bracket.
		/// </summary>
		public bool IsBracketChar(char c)
		{
			return Kind == TokenKind.Bracket && Text[0] == c;
		}

		public bool IsSymbolText(string id)
		{
			return Kind == TokenKind.Symbol && Text == id;
		}
	};
	public delegate bool TokenPredicate(Token t);

	/// <summary>
	/// '.' and ';' become one-character tokens of their own, even inside a run of other symbols.
	/// </summary>
	public bool IsSeparator(char c)
	{
		return c == '.' || c == ';';
	}

	/// <summary>
	/// bOutError is only ever set to true, so the caller must start it at false.
	/// </summary>
	public Token[] TokenizeString(string text, ref bool bOutError, bool attachDotOrArrow, bool useBackslashEscapes)
	{
		return TokenizeReader(new System.IO.StringReader(text), ref bOutError, attachDotOrArrow, useBackslashEscapes);
	}

	public Token[] TokenizeReader(System.IO.TextReader codeReader, ref bool bOutError, bool attachDotOrArrow, bool useBackslashEscapes) {
		List<Token> allTokens = new List<Token>();
		TokenKind curMatcher, newMatcher;
		int lineNumber = 1;
		while (true) {
			string curLine = codeReader.ReadLine();
			if (curLine == null)
				return CalculateParentheses(allTokens.ToArray(), ref bOutError);

			int curPos = 0;
			string curString = "";
			curMatcher = TokenKind.Space;
			int lastEOL = curLine.Length - 1;

			for (int i = 0; i < curLine.Length; i++) {
				newMatcher = curMatcher;
				int advAmount = 0;
				bool isBracket = false;
				bool skip = false;
				bool exitPos = false;

				// Quotes open or close a quoted token
				if (curLine[i] == '\"' || curLine[i] == '\'') {
					if (curMatcher == TokenKind.DoubleQuoted || curMatcher == TokenKind.SingleQuoted) {
						// Only a quote of the same kind closes the string. A ' inside a
						// double-quoted string falls through and becomes part of the content.
						if (curMatcher == TokenKind.SingleQuoted == (curLine[i] == '\'')) {
							newMatcher = TokenKind.Space;
							skip = true;
						}
					} else {
						newMatcher = curLine[i] == '\'' ? TokenKind.SingleQuoted : TokenKind.DoubleQuoted;
						advAmount = 1;
						skip = true;
					}
				}

				if (!skip) {
					// Check matcher
					if (curMatcher != TokenKind.SingleQuoted && curMatcher != TokenKind.DoubleQuoted) {

						// Every bracket character forces a token boundary through isBracket, so
						// "((" gives two tokens.
						if (curLine[i] == ' ' || curLine[i] == '\t')
							newMatcher = TokenKind.Space;
						else if (mIDChars.IndexOf(curLine[i]) != -1)
							newMatcher = TokenKind.Word;
						else if (mOps.IndexOf(curLine[i]) != -1) {
							newMatcher = TokenKind.Bracket;
							isBracket = true;
						} else {
							newMatcher = TokenKind.Symbol;
							exitPos = IsSeparator(curLine[i]);
						}
					} else {
						
						// For example, \n adds a newline. An unknown escape keeps both the
						// backslash and the character. A backslash that ends the line is kept as
						// it is.
						if (useBackslashEscapes && curLine[i] == '\\' && i < curLine.Length-1)
						{
							char nextChar = curLine[i + 1];
							switch (nextChar)
							{
							case 'r': curString += "\r"; break;
							case 'n': curString += "\n"; break;
							case 't': curString += "\t"; break;
							case '\"':
							case '\'':
							case '\\': curString += curLine[i + 1]; break;
							case 'v': curString += '\v'; break;
							case 'b': curString += '\b'; break;
							case 'f': curString += '\f'; break;
							case 'a': curString += '\a'; break;
							case '0': curString += '\0'; break;
							default: curString += "\\"; curString += curLine[i + 1]; break;
							}
							// Skips the escaped character, so an escaped quote cannot close the
							// string.
							i++;
						}
						else curString += curLine[i];
					}
				}

				if (newMatcher != curMatcher || isBracket || exitPos) {
					bool closingParentheses = curMatcher == TokenKind.DoubleQuoted || curMatcher == TokenKind.SingleQuoted;

					// Emits the pending token unless it is empty or whitespace. When
					// attachDotOrArrow is set, a closing quote always emits, so "" yields an empty
					// DoubleQuoted token.
					if ((curPos != i && curMatcher != TokenKind.Space) || (closingParentheses && attachDotOrArrow)) {
						Token curToken = ToToken(curLine, lineNumber, curPos, i, curMatcher, curString);

						// Push found symbol
						allTokens.Add(curToken);
					}

					// For an opening quote, advAmount is 1, so the token starts after the quote.
					curPos = i + advAmount;
					curMatcher = newMatcher;

					// The separator is emitted alone through Substring(i, 1). Moving curPos past
					// it makes the next symbols start a fresh token.
					if (exitPos) {
						Token t = ToToken(curLine, lineNumber, curPos, i + 1, curMatcher, curString);
						curPos = i + 1;

						allTokens.Add(t);
					}

					curString = "";
				}
			}

			// Flushes any token still open at the end of the line. This includes an unclosed
			// quoted string, which keeps the text collected so far.
			if (!(curPos > lastEOL || curLine.Length == 0 || curPos == -1 || curMatcher == TokenKind.Space))
			{
				Token curToken = ToToken(curLine, lineNumber, curPos, curLine.Length, curMatcher, curString);
				// Push found symbol
				allTokens.Add(curToken);
			}

			lineNumber++;
		}
	}

	private Token ToToken(string curLine, int lineNumber, int startPos, int endPos, TokenKind curMatcher, string curString) {
		// Quoted tokens take the unescaped collected text. All other tokens are cut straight from
		// the line.
		return new Token { PairIndex = -1, Text = curMatcher == TokenKind.SingleQuoted || curMatcher == TokenKind.DoubleQuoted ? curString : curLine.Substring(startPos, endPos - startPos), Kind = curMatcher };
	}

	/// <summary>
	/// A mismatched pair such as "(]" is still linked both ways but sets bError. A close with
	/// nothing open keeps PairIndex -1, and the final loop flags it.
	/// </summary>
	private Token[] CalculateParentheses(Token[] tokens, ref bool bError)
	{
		Stack<int> s = new Stack<int>();
		
		for (int i = 0; i < tokens.Length; i++)
		{
			if (tokens[i].Kind == TokenKind.Bracket) {
				if (mOpenParentheses.IndexOf(tokens[i].Text[0]) != -1)
					s.Push(i);
				else {
					int idx = mCloseParentheses.IndexOf(tokens[i].Text[0]);
					if (s.Count == 0)
						bError = true;
					else {
						int iprev = s.Pop();
						if (idx != mOpenParentheses.IndexOf(tokens[iprev].Text[0]))
							bError = true;
						tokens[iprev].PairIndex = i;
						tokens[i].PairIndex = iprev;
					}
				}
			}
		}
		
		while (s.Count != 0)
		{
			s.Pop();
			bError = true;
		}
		
		for (int i = 0; i < tokens.Length; i++) {
			if (tokens[i].Kind == TokenKind.Bracket && tokens[i].PairIndex == -1)
				bError = true;
		}
		
		return tokens;
	}

	/// <summary>
	/// The range is inclusive. An open bracket is tested first, then i jumps so that the next step
	/// tests its closing bracket, which skips the contents. An unpaired bracket (-1) is not jumped.
	/// </summary>
	public static int FindNext(Token[] tokens, int indexStart, int indexEnd, TokenPredicate matcher) {
		for (int i = indexStart; i <= indexEnd; i++) {
			if (matcher(tokens[i]))
				return i;
			if (tokens[i].Kind == TokenKind.Bracket) {
				if (tokens[i].PairIndex > i)
					i = tokens[i].PairIndex - 1;
			}
		}
		return -1;
	}

	public static int FindText(Token[] tokens, int indexStart, int indexEnd, string value) {
		return FindNext(tokens, indexStart, indexEnd, delegate(Token t) { return t.IsSymbolText(value); });
	}

	/// <summary>
	/// This scan runs downward. On a closing bracket, i is set to the open index and then
	/// decremented, so the open bracket itself is never tested.
	/// </summary>
	public static int FindPrevious(Token[] tokens, int indexStart, int indexEnd, TokenPredicate matcher) {
		for (int i = indexStart; i >= indexEnd; i--) {
			if (matcher(tokens[i]))
				return i;
			if (tokens[i].Kind == TokenKind.Bracket) {
				if (tokens[i].PairIndex < i)
					i = tokens[i].PairIndex;
			}
		}
		return -1;
	}

	/// <summary>
	/// Joins the token texts with no separators, so the words of "unsigned int" come back as
	/// "unsignedint".
	/// </summary>
	public static string JoinText(Token[] tokens, TokenSpan range) {
		string ret = "";
		for (int i = range.Start; i <= range.End; i++) {
			ret = ret + tokens[i].Text;
		}
		return ret;
	}

	public struct TokenSpan {
		public int Start;
		public int End;

		public TokenSpan(int start, int end) {
			this.Start = start;
			this.End = end;
		}

		/// <summary>
		/// The span (0,0) counts as empty and gives 0. Any other span counts both ends, for example
		/// (2,4) gives 3.
		/// </summary>
		public int Length {
			get {
				if (Start == 0 && End == 0)
					return 0;
				else return End - Start + 1;
			}
		}
	}

	private ITokenizerSettings mSettings;
	private readonly char[] mIDCharArray;
	private string mIDChars, mOpenParentheses, mCloseParentheses, mOps;
	public Tokenizer(ITokenizerSettings env)
	{
		mSettings = env;
		mIDChars = env.WordChars;
		mIDCharArray = mIDChars.ToCharArray();
		mOpenParentheses = env.OpenBrackets;
		mCloseParentheses = env.CloseBrackets;
		// TokenizeReader uses this set of every bracket character to classify bracket tokens.
		mOps = mOpenParentheses + mCloseParentheses;
	}
}
