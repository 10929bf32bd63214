/*
 * Parses and formats one 'catch' branch: the keyword, an optional parenthesized condition and a
 * required block. ParseCatch expects the reader on 'catch' and throws a SyntaxException otherwise.
 * It returns null when input ends after the keyword or when the condition or block fails to parse.
 * Format places the keyword on a new line or one space after the preceding text, sets spacing
 * around the condition, then formats the block.
 */
using System.Collections.Generic;
using BSPEngine;
using CppEngine.Statements;

/// <summary>
/// Represnets the branch of a try-catch statemetns.
/// </summary>
public class CatchClause : SyntaxNode
{
	public CatchClause(LexerExtensions.TokenInfo catchToken, Expression condition, StatementBlock block)
	{
		_CatchToken = catchToken;
		_Condition = condition;
		_Block = block;
	}

	//Throws in case of error
	public static CatchClause ParseCatch(StatementReader reader)
	{
		if (reader.CurrentToken.Value != "catch")
			throw new SyntaxException(reader.CurrentToken, "Invalid 'catch' statement");

		var catchToken = reader.CurrentToken;
		// Running out of tokens right after 'catch' gives null rather than an exception.
		if (!reader.Advance())
			return null;

		Expression cond = null;
		// Without '(' no condition is parsed and the block is read directly.
		if (reader.CurrentToken.Value == "(")
		{
            cond = Expression.Parse(reader, Expression.ExpressionFlags.ExtensionKeywords | Expression.ExpressionFlags.Types);
            if (cond == null)
                return null;
		}

		var block = StatementBlock.ParseBlock(reader);
		if (block == null)
			return null;

		return new CatchClause(catchToken, cond, block);
	}

	public override LexerExtensions.TokenInfo FirstToken
	{
		get { return _CatchToken; }
	}

	public override LexerExtensions.TokenInfo LastToken
	{
		// The span ends at the block; ParseCatch never builds a clause without one.
		get { return _Block.LastToken; }
	}

	private LexerExtensions.TokenInfo _CatchToken;
	private StatementBlock _Block;
	private Expression _Condition;

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        if (formatting.NewLines.Catch)
            state.MoveToNewLine(_CatchToken, indentation);
        else
            state.MoveToWhitespace(_CatchToken, " ");

        if (_Condition != null)
        {
            // First the gap between 'catch' and the condition, then the gaps just inside its first
            // and last tokens, each one space or none per the control-block spacing options.
            state.MoveToWhitespace(_Condition.FirstToken, formatting.Spacing.AfterControlBlockKeyword ? " " : "");
            state.MoveToWhitespaceAfter(_Condition.FirstToken, formatting.Spacing.WithinControlBlock ? " " : "");
            state.MoveToWhitespace(_Condition.LastToken, formatting.Spacing.WithinControlBlock ? " " : "");
            _Condition.ApplySpacing(this, null, formatting, indentation, state);
        }

        bool isGlobal = state.Dialect == Dialect.NewCode;
        // NewCode dialect picks NewControlBlocks, otherwise ControlBlocks; contents get one extra
        // level only if IndentBlockContents is set.
        _Block.FormatBody(formatting, indentation, state, isGlobal ? formatting.NewLines.NewControlBlocks : formatting.NewLines.ControlBlocks, formatting.Indentation.IndentBlockContents ? 1 : 0);
    }

    public override IEnumerable<SyntaxNode> EnumerateChildren()
    {
        yield return _Block;
    }
}
