/*
 * Parses an if / else-if / else chain into a list of branch statements and formats them in order
 * at one indentation. ParseIfElseChain keeps reading while 'else' follows. It stops after the
 * first 'else' not followed by 'if', or returns null if any branch fails.
 */
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using CppEngine.Statements;

public class ScopedStatementList : SyntaxNode
{
	public override IEnumerable<SyntaxNode> EnumerateChildren()
	{
		foreach (var c in _Children)
			yield return c;
	}

	public ScopedStatementList(StatementNode[] children)
	{
		_Children = children;
	}

	public static ScopedStatementList ParseIfElseChain(StatementReader reader)
	{
		var children = new List<StatementNode>();
		// The first branch is parsed with a default TokenInfo in place of an else token.
		var firstIf = StatementNode.ParseBranch(reader, default(LexerExtensions.TokenInfo));
		if (firstIf == null)
			return null;

		children.Add(firstIf);

		// Comments between branches are skipped so they do not hide a following 'else'.
		reader.SkipLeadingComments();

		while (!reader.IsEnd && reader.CurrentToken.Value == "else")
		{
			LexerExtensions.TokenInfo elseToken = reader.CurrentToken;
			if (!reader.Advance())
			{
				// When input ends right after 'else', a reader with errors gets a
				// BareElseStatement appended; without errors the whole chain fails with null.
				if (reader.hasErrors)
				{
					children.Add(new BareElseStatement(elseToken));
					break;
				}
				else
					return null;
			}

			// An 'else' not followed by 'if' is the final branch, so the loop stops after it.
			var needsEmptyElse = reader.CurrentToken.Value != "if";
			var next = StatementNode.ParseBranch(reader, elseToken);
			if (next == null)
				return null;

			children.Add(next);
			if (needsEmptyElse)
				break;

			reader.SkipLeadingComments();
		}

		return new ScopedStatementList(children.ToArray());

	}

	public override LexerExtensions.TokenInfo FirstToken
	{
		get
		{
			// Indexes the array directly, assuming at least one child, which ParseIfElseChain
			// always adds.
			return _Children[0].FirstToken;
		}
	}

	public override LexerExtensions.TokenInfo LastToken
	{
		get
		{
			return _Children[_Children.Length - 1].LastToken;
		}
	}

	private StatementNode[] _Children;

    public override void Format(StatementFormattingSettings formatting, int indentation, EditBuffer state)
    {
        foreach (var c in _Children)
            c.Format(formatting, indentation, state);
    }

}
