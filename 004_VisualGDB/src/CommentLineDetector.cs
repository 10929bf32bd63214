/*
 * Reports whether a line starts inside a comment; lexer state carries over, so lines must come in
 * order.
 */
using BSPEngine;

public class CommentLineDetector : ICommentDetector
{
	Lexer _factory = new Lexer(null, false);
	Lexer2.TokenType _parentType = Lexer2.TokenType.Whitespace;

	public bool ShouldSkipEntriesInLine(string line)
	{
		bool result = _parentType == Lexer2.TokenType.Comment;
		_factory.Tokenize(line, ref _parentType, false);
		return result;
	}
}
