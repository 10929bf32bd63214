/*
 * Parses and formats 'break', 'continue', 'case' and 'default' statements, keeping the keyword,
 * the closing token and, for 'case', the label expression. ParseFlowControl dispatches on the
 * keyword. It demands ';' after 'break' or 'continue' and ':' after 'case' or 'default', throwing
 * SyntaxException otherwise, then consumes that closing token. AssignControlTarget links the
 * statement once to a block, which OwnerBlock then returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;

//Represents 'break', 'continue', 'case ...:' and 'default:'
public class FlowControlStatement : SyntaxNode
{
	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		return new SyntaxNode[0];
	}

	public FlowControlStatement(LexerExtensions.TokenInfo keyword, LexerExtensions.TokenInfo endToken, FlowKind type, Expression expr)
	{
		this._Keyword = keyword;
		this._TransferType = type;
		this._CaseExpression = expr;
		this._EndToken = endToken;
	}

	internal static FlowControlStatement ParseFlowControl(StatementReader reader)
	{
		LexerExtensions.TokenInfo keyword = reader.CurrentToken;
		// Returns null if nothing follows the keyword.
		if (!reader.Advance())
			return null;

		Expression expr = null;
		FlowKind kind;
		switch (keyword.Value)
		{
			case "break":
				kind = FlowKind.Break;
				if (reader.CurrentToken.Value != ";")
					throw new SyntaxException(reader.CurrentToken, "Expected ';' after 'break'");
				break;

			case "continue":
				kind = FlowKind.Continue;
				if (reader.CurrentToken.Value != ";")
					throw new SyntaxException(reader.CurrentToken, "Expected ';' after 'continue'");
				break;

			case "case":
				kind = FlowKind.Case;
				// The case expression is parsed with the Types and NestedExpressions flags and
				// must be followed directly by ':'.
				expr = Expression.Parse(reader, Expression.ExpressionFlags.ExtensionKeywords | Expression.ExpressionFlags.Types | Expression.ExpressionFlags.NestedExpressions);
				if (reader.CurrentToken.Value != ":")
					throw new SyntaxException(reader.CurrentToken, "Expected ':' after the case expression");
				break;

			case "default":
				kind = FlowKind.Default;
				if (reader.CurrentToken.Value != ":")
					throw new SyntaxException(reader.CurrentToken, "Expected ':' after 'default'");
				break;

			default:
				// Any other keyword throws, so only these four may be dispatched here.
				throw new SyntaxException(keyword, "Unexpected flow control statement: " + keyword.Value);
		}

		LexerExtensions.TokenInfo endToken = reader.CurrentToken;
		// The closing token is consumed without checking whether more input follows.
		reader.Advance();
		return new FlowControlStatement(keyword, endToken, kind, expr);
	}

	public override LexerExtensions.TokenInfo FirstToken
	{
		get { return _Keyword; }
	}

	public FlowKind Kind
	{
		get { return _TransferType; }
	}

	public StatementNode OwnerBlock
	{
		get
		{
			return _OwnerBlock;
		}
	}

	//Specifies the corresponding code block
	internal void AssignControlTarget(StatementNode block)
	{
		// A second assignment throws, so each statement links to one block at most.
		if (_OwnerBlock != null)
			throw new SyntaxException(_Keyword, "Control statement already assigned");

		_OwnerBlock = block;
	}

	private LexerExtensions.TokenInfo _Keyword;
	private LexerExtensions.TokenInfo _EndToken;
	private FlowKind _TransferType;
	private StatementNode _OwnerBlock;

	public override LexerExtensions.TokenInfo LastToken
	{
		get { return _EndToken; }
	}
	private Expression _CaseExpression;

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        // With IndentCaseContents, 'case' and 'default' move out one level, floored at 0; e.g.
        // indentation 2 becomes 1 and 0 stays 0.
        if (this._TransferType == FlowKind.Case || this._TransferType == FlowKind.Default)
            if (formatting.Indentation.IndentCaseContents)
               indentation = Math.Max(0, indentation - 1);

        // Spacing inside the case expression is applied before the statement's own base
        // formatting.
        if (_CaseExpression != null)
            _CaseExpression.ApplySpacing(this, null, formatting, indentation, state);

        base.Format(formatting, indentation, state);
    }
}
