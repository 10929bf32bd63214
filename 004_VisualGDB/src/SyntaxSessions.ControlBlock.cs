using System.Collections.Generic;
using System.Linq;
using CppEngine.Statements;
using ZalmeZa.Editor.Coordinates;

public static partial class SyntaxSessions
{
	/// <summary>
	/// The control statement that starts with the keyword at (line, offset) of the scanned
	/// document, read by the statement reader: null when no statement can be read there.
	/// </summary>
	public static ControlBlock FindStatementBlock(ScanCursor scanner, bool isCPlusPlus, int line, int offset, StatementFormattingSettings settings)
	{
		using (var reader = new StatementReader(scanner.EnumerateTokens(line, offset), isCPlusPlus, settings, null, -1, -1))
		{
			var statement = reader.ParseStatement();
			if (statement == null || !statement.FirstToken.HasText)
				return null;
			return new ControlBlock(statement);
		}
	}

	/// <summary>
	/// The keywords of one control statement that the editor highlights together: the 'if',
	/// 'else if' and 'else' of a chain; a loop's keyword (with the 'while' of a 'do') and the
	/// 'break' and 'continue' that leave it; a 'switch' with its 'case', 'default' and 'break'
	/// labels. A jump inside a nested loop or switch belongs to that one ('continue' only
	/// belongs to loops), and each jump collected is assigned to its statement
	/// (FlowControlStatement.OwnerBlock).
	/// </summary>
	public class ControlBlock
	{
		public readonly SyntaxNode Statement;
		public readonly SourceCoordinates Start;
		public readonly SourceCoordinates End;

		/// <summary>
		/// All the keywords, the statement's own first.
		/// </summary>
		public readonly List<SourceRange> Keywords = new List<SourceRange>();

		readonly int _OwnKeywords;

		public ControlBlock(SyntaxNode statement)
		{
			Statement = statement;
			Start = statement.FirstToken.Start;
			End = statement.LastToken.End;

			var branches = statement is ScopedStatementList ? statement.EnumerateChildren().OfType<StatementNode>().ToArray() : new[] { statement as StatementNode };
			foreach (var branch in branches.Where(b => b != null))
			{
				AddKeyword(branch.ElseToken);
				AddKeyword(branch.Keyword);
				AddKeyword(branch.WhileToken);
			}
			_OwnKeywords = Keywords.Count;

			var node = statement as StatementNode;
			string kind = node?.Keyword.Value;
			if (kind == "for" || kind == "while" || kind == "do")
				CollectJumps(node, node, true, false);
			else if (kind == "switch")
				CollectJumps(node, node, false, true);
		}

		void AddKeyword(LexerExtensions.TokenInfo token)
		{
			if (token.HasText)
				Keywords.Add(new SourceRange(token.Start, token.End));
		}

		void CollectJumps(StatementNode owner, SyntaxNode node, bool collectContinue, bool collectLabels)
		{
			foreach (var child in node.EnumerateChildren())
			{
				if (child is FlowControlStatement jump)
				{
					bool belongs = jump.Kind == FlowKind.Break
						|| (jump.Kind == FlowKind.Continue && collectContinue)
						|| ((jump.Kind == FlowKind.Case || jump.Kind == FlowKind.Default) && collectLabels);
					if (belongs && jump.OwnerBlock == null)
					{
						jump.AssignControlTarget(owner);
						AddKeyword(jump.FirstToken);
					}
					continue;
				}

				string kind = (child as StatementNode)?.Keyword.Value;
				if (kind == "for" || kind == "while" || kind == "do")
					continue;
				if (kind == "switch")
				{
					// Inside a nested switch only 'continue' still leaves the outer loop.
					if (collectContinue)
						CollectContinues(owner, child);
					continue;
				}
				CollectJumps(owner, child, collectContinue, collectLabels);
			}
		}

		void CollectContinues(StatementNode owner, SyntaxNode node)
		{
			foreach (var child in node.EnumerateChildren())
			{
				if (child is FlowControlStatement jump)
				{
					if (jump.Kind == FlowKind.Continue && jump.OwnerBlock == null)
					{
						jump.AssignControlTarget(owner);
						AddKeyword(jump.FirstToken);
					}
					continue;
				}
				string kind = (child as StatementNode)?.Keyword.Value;
				if (kind != "for" && kind != "while" && kind != "do")
					CollectContinues(owner, child);
			}
		}

		public SourceRange[] GetRanges() => Keywords.ToArray();

		/// <summary>
		/// The statement's own keywords and one token (a jump inside it).
		/// </summary>
		public SourceRange[] GetRangesFor(ScanToken token) => Keywords.Take(_OwnKeywords).Concat(new[] { token.GetRange() }).ToArray();
	}
}
