/*
 * Parses and formats a 'try' block followed by any number of catch clauses. ParseTry requires the
 * reader on 'try', parses the block, then collects clauses while 'catch' follows. A failed block
 * or clause makes the whole result null. Format handles the keyword, then the block with
 * dialect-dependent newline settings, then each clause in order.
 */
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using CppEngine.Statements;

public class TryStatement : SyntaxNode
{
	public TryStatement(LexerExtensions.TokenInfo keyword, StatementBlock block, CatchClause[] range)
	{
		this._TryKeyword = keyword;
		this._Block = block;
		this._CatchRange = range;
	}

	public static TryStatement ParseTry(StatementReader reader)
	{
		// A wrong starting token throws, while input ending after 'try' gives null.
		if (reader.CurrentToken.Value != "try")
			throw new SyntaxException(reader.CurrentToken, "Invalid 'try' statement");

		var keyword = reader.CurrentToken;
		if (!reader.Advance())
			return null;

		var block = StatementBlock.ParseBlock(reader);
		if (block == null)
			return null;

		var range = new List<CatchClause>();
		// Zero catch clauses is accepted and leaves the clause array empty.
		while (!reader.IsEnd && reader.CurrentToken.Value == "catch")
		{
			var clause = CatchClause.ParseCatch(reader);
			if (clause == null)
				return null;

			range.Add(clause);
		}

		return new TryStatement(keyword, block, range.ToArray());
	}

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        base.Format(formatting, indentation, state);
        bool isGlobal = state.Dialect == Dialect.NewCode;
        // NewCode dialect picks NewControlBlocks, otherwise ControlBlocks; contents get one extra
        // level only if IndentBlockContents is set.
        _Block.FormatBody(formatting, indentation, state, isGlobal ? formatting.NewLines.NewControlBlocks : formatting.NewLines.ControlBlocks, formatting.Indentation.IndentBlockContents ? 1 : 0);
        foreach (var c in _CatchRange)
            c.Format(formatting, indentation, state);
    }

	public override LexerExtensions.TokenInfo FirstToken
	{
		get { return _TryKeyword; }
	}

	public override LexerExtensions.TokenInfo LastToken
	{
		get
		{
			// Without clauses the span ends at the try block; otherwise it ends at the last
			// clause.
			if (_CatchRange.Length == 0)
				return _Block.LastToken;
			else
				return _CatchRange[_CatchRange.Length - 1].LastToken;
		}
	}

	private LexerExtensions.TokenInfo _TryKeyword;
	private StatementBlock _Block;
	private CatchClause[] _CatchRange;

    public override IEnumerable<SyntaxNode> EnumerateChildren()
    {
        yield return _Block;
        foreach (var c in _CatchRange)
            yield return c;
    }
}
