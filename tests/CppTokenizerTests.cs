/*
 * Checks the C/C++ tokenizer wrapper on single editor lines. Each test builds a wrapper over a
 * settings stub naming one macro, tokenizes a line through a shared helper, and identifies tokens
 * by the text their spans cover. The block-comment test feeds the state left by one line into the
 * next, so lines must be tokenized in order, each starting from the state the previous call
 * returned.
 */
using System.Linq;
using CppEngine;
using Xunit;

public class CppTokenizerTests
{
	class Settings : ITokenizationService
	{
		/// <summary>
		/// The only lexer setting the wrapper receives; the first test expects MY_MACRO, named
		/// here, to come back coloured as a macro.
		/// </summary>
		public string[] GetLexerSettings() => new[] { "+MY_MACRO" };
	}

	/// <summary>
	/// The tokenizer writes its end-of-line state back through state, and the next line's call
	/// takes it as its starting state.
	/// </summary>
	static NativeTokenInfo[] Tokenize(CppTokenizerWrapper tokenizer, string line, ref int state, TokenizationRequestFlags flags = TokenizationRequestFlags.None)
		=> tokenizer.Tokenize(new TokenizationRequest(line, 0, null, null, flags), ref state, null, true).GetTokens().ToArray();

	/// <summary>
	/// EndIndex is inclusive, hence the +1: for "int" at the start of a line, StartIndex 0 and
	/// EndIndex 2 give three characters.
	/// </summary>
	static string TextOf(string line, NativeTokenInfo token) => line.Substring(token.StartIndex, token.EndIndex - token.StartIndex + 1);

	[Fact]
	public void EditorLineIsColouredByTokenKind()
	{
		var tokenizer = new CppTokenizerWrapper(new Settings());
		const string line = "int x = MY_MACRO + 5; // done";
		int state = 0;
		var tokens = Tokenize(tokenizer, line, ref state);

		Assert.Equal((uint)CppTokenColor.Keyword, tokens.Single(t => TextOf(line, t) == "int").Color);
		Assert.Equal((uint)CppTokenColor.Macro, tokens.Single(t => TextOf(line, t) == "MY_MACRO").Color);
		Assert.Equal((uint)CppTokenColor.Number, tokens.Single(t => TextOf(line, t) == "5").Color);
		Assert.Equal((uint)CppTokenColor.Comment, tokens.Last().Color);
		// The spans cover the whole line, the gaps as plain text.
		Assert.Equal(line, string.Concat(tokens.Select(t => TextOf(line, t))));
	}

	[Fact]
	public void BlockCommentCarriesOverToNextLineButNotIntoWatchExpression()
	{
		var tokenizer = new CppTokenizerWrapper(new Settings());
		int state = 0;
		Tokenize(tokenizer, "x = 1; /* open", ref state);

		// Copies of the state left by the open comment, so the continued line and the watch
		// expression both start from the same state and neither call alters the other's input.
		int next = state;
		var continued = Tokenize(tokenizer, "still comment */ y", ref next);
		Assert.Equal((uint)CppTokenColor.Comment, continued.First().Color);

		int watch = state;
		// In WatchWindowMode the carried-over comment state is not applied, so "still" comes back
		// as a single identifier rather than as comment.
		var expression = Tokenize(tokenizer, "still", ref watch, TokenizationRequestFlags.WatchWindowMode);
		Assert.Equal((uint)CppTokenColor.Identifier, expression.Single().Color);
	}
}
