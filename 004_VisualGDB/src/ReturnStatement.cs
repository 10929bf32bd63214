/*
 * Parses and formats 'return' statements, keeping the keyword, a value expression and the token
 * that ends the statement.
 */
using System.Collections.Generic;
using CppEngine.Statements;

//Represents 'return ...;'
public class ReturnStatement : SyntaxNode
{
	public ReturnStatement(LexerExtensions.TokenInfo keyword, Expression value, LexerExtensions.TokenInfo endToken)
	{
		this._Keyword = keyword;
		this._Value = value;
		this._EndToken = endToken;
	}

	internal static ReturnStatement ParseReturn(StatementReader reader)
	{
		LexerExtensions.TokenInfo keyword = reader.CurrentToken;
		// Null is returned if input ends after the keyword or the value fails to parse.
		if (!reader.Advance())
			return null;

		var value = Expression.Parse(reader, Expression.ExpressionFlags.ExtensionKeywords);
		if (value == null)
			return null;

		// The token after the value is kept as end token even when it is not ';', but only a ';'
		// is consumed.
		LexerExtensions.TokenInfo endToken = reader.CurrentToken;
		if (endToken.Value == ";")
			reader.Advance();

		return new ReturnStatement(keyword, value, endToken);
	}

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        base.Format(formatting, indentation, state);
        // One space separates keyword and value unless the value starts its own line.
        if (!_Value.FirstToken.IsFirstToken)
            state.MoveToWhitespace(_Value.FirstToken, " ");
        // Spacing inside the value is applied after its leading gap is set.
        _Value.ApplySpacing(this, null, formatting, indentation, state);
    }

	public override LexerExtensions.TokenInfo FirstToken
	{
		get { return _Keyword; }
	}

	public override LexerExtensions.TokenInfo LastToken
	{
		get { return _EndToken; }
	}

	private LexerExtensions.TokenInfo _Keyword;
	private Expression _Value;
	private LexerExtensions.TokenInfo _EndToken;

    public override IEnumerable<SyntaxNode> EnumerateChildren()
    {
        yield break;
    }
}
