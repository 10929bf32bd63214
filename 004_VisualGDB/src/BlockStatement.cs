/*
 * Pairs a parsed header expression with the statement block after it, so the statement's span runs
 * to the block's end. Format first lets the header format as a plain expression statement. It then
 * hands the block to FormatBody with a newline setting chosen by dialect. The contents get an
 * extra indent level, chosen by a separate setting when the header starts with 'extern'.
 */
using System.Collections.Generic;
using BSPEngine;
using CppEngine.Statements;

//This object represents 'declaration { ... }', e.g. 'method() { ... }'
public class BlockStatement : ExpressionStatement
{
    public BlockStatement(Expression expr, StatementBlock block)
        : base(expr, expr.LastToken, default(LexerExtensions.TokenInfo))
    {
        this._Block = block;
    }

    public override LexerExtensions.TokenInfo LastToken
    {
        get
        {
            // Without a block the span ends at the header's own last token.
            if (_Block == null)
                return base.LastToken;
            return _Block.LastToken;
        }
    }

    private StatementBlock _Block;

   public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        base.Format(formatting, indentation, state);

        if (_Block != null)
        {
            bool isGlobal = state.Dialect == Dialect.NewCode;
            // 1 indents the block contents one level past the header and 0 keeps them level with
            // it.
            int block = formatting.Indentation.IndentBlockContents ? 1 : 0;
            if (FirstToken.Value == "extern")
                block = formatting.Indentation.IndentExternBlockContents ? 1 : 0;
            // NewCode dialect takes the NewFunctions newline setting; any other dialect takes
            // Functions.
            _Block.FormatBody(formatting, indentation, state, isGlobal ? formatting.NewLines.NewFunctions : formatting.NewLines.Functions, block);
        }
    }

    public override IEnumerable<SyntaxNode> EnumerateChildren()
    {
        yield return _Block;
    }
}
