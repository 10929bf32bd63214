/*
 * Holds the statements parsed from one file and keeps them in step with its content, taken from an
 * open editor document or else from a parse context. Synchronize picks a reparse action. A full
 * reparse marks old statements obsolete and rebuilds the list and its start-line index, while
 * Reuse only revalidates them. While any batch from BeginBatch is open, CanApply queues statement
 * writes, and closing the last batch resets each queued statement.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

public abstract class StatementContainer<_StatementType, _NewStatementArgs> : IValidator, IItemIndex, IDisposable where _StatementType : ISourceRangeProvider
{
	ParseContext2 _Context;
	OpenDocumentState _OpenDocument;
	protected readonly IDocumentServices FileProvider;
	protected readonly FileLocation FilePath;
	protected readonly ILogger Logger;
	int _Version;
	int _RepartitioningLock;

	protected abstract _StatementType CreateStatement(ParseContext2 Context, _NewStatementArgs Args, int Line, out int InsertionOffset);
	protected abstract IEnumerable<_StatementType> ParseStatements(string[] Lines);

	List<_StatementType> _Statements = new List<_StatementType>();
	public IEnumerable<_StatementType> Statements => _Statements;
	Dictionary<int, _StatementType> _StatementsByStartLine = new Dictionary<int, _StatementType>();

	/// <summary>
	/// Statements whose writes were deferred during a batch; as a set, a statement queued twice is
	/// reset once.
	/// </summary>
	HashSet<ISourceRangeProvider> _ObjectsToCommitAfterRepartitioning = new HashSet<ISourceRangeProvider>();

	public StatementContainer(IDocumentServices FileProvider, FileLocation FilePath, ILogger Logger = null)
	{
		this.FileProvider = FileProvider;
		this.FilePath = FilePath;
		this.Logger = Logger;
	}

	public string FileName => FilePath.Path;

	public _StatementType GetStatement(int Line) => _StatementsByStartLine.GetOrDefault(Line);

	public bool CanApply(ISourceRangeProvider Statement)
	{
		if (_RepartitioningLock > 0)
		{
			_ObjectsToCommitAfterRepartitioning.Add(Statement);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Batches commit requests and applies all queued ones at once when the last batch is closed
	/// </summary>
	/// <returns></returns>
	public IDisposable BeginBatch()
	{
		Interlocked.Increment(ref _RepartitioningLock);
		return new ActionDisposable(new Action(_OnCommitClosed));
	}

	public void Synchronize()
	{
		if (_OpenDocument != null)
		{
			// An open document takes precedence: Modified forces a reparse, Saved compares with
			// the saved file, and other states do nothing.
			switch (_OpenDocument.State)
			{
				case DocumentState.Modified:
					ApplyReparseAction(ReparseAction.Reparse);
					return;
				case DocumentState.Saved:
					ApplyReparseAction(ReparseAction.Compare);
					return;
				default:
					return;
			}
		}

		// Without a document, a missing context means reparse, an invalid one Unavailable, which
		// ends in a full reparse, and a new version Reuse; an unchanged version does nothing.
		if (_Context != null)
		{
			if (!_Context.IsValid)
				ApplyReparseAction(ReparseAction.Unavailable);
			else if (_Context.Version != _Version)
				ApplyReparseAction(ReparseAction.Reuse);
		}
		else
			ApplyReparseAction(ReparseAction.Reparse);
	}

	void ApplyReparseAction(ReparseAction Action)
	{
		if (Action == ReparseAction.Compare)
		{
			string[] oldLines = _OpenDocument?.Lines;
			_OpenDocument = null;
			_Context = FileProvider.GetParseContext(FilePath, false);
			string[] newLines = _Context?.Lines;
			// Identical content before and after saving lets existing statements be revalidated
			// instead of rebuilt.
			if (oldLines != null && newLines != null && oldLines.Length == newLines.Length && oldLines.SequenceEqual(newLines))
				Action = ReparseAction.Reuse;
			else
				Action = ReparseAction.Reparse;
		}

		// Reuse holds only while the context is valid; otherwise control falls through to the full
		// reparse.
		if (Action == ReparseAction.Reuse && (_Context?.IsValid ?? false))
		{
			int version = _Context.Version;
			foreach (var statement in _Statements)
				if (statement != null)
					statement.Validate();
			_Version = version;
			return;
		}

		_Context = null;
		_OpenDocument = FileProvider.GetOpenDocument(FilePath);
		if (_OpenDocument == null)
			_Context = FileProvider.GetParseContext(FilePath, false);
		_Version = _Context?.Version ?? 0;

		// Old statements receive Apply before the lists are cleared.
		foreach (var statement in _Statements)
			statement.Apply();
		_Statements.Clear();
		_StatementsByStartLine.Clear();

		string[] lines = _OpenDocument?.Lines;
		if (lines == null)
			lines = _Context?.Lines ?? throw new Exception($"Failed to get original content of {FilePath}");

		foreach (var statement in ParseStatements(lines))
		{
			_Statements.Add(statement);
			// When two statements start on the same line, the later one wins in this index.
			_StatementsByStartLine[statement.Range.InclusiveStart.Line] = statement;
		}
	}

	public override string ToString()
	{
		return FilePath.ToString();
	}

	public ParseContext2 Describe()
	{
		if (_Context?.IsValid != true)
		{
			_Context = FileProvider.GetParseContext(FilePath, false);
			_OpenDocument = null;
		}
		return _Context;
	}

	void _OnCommitClosed()
	{
		// Only the outermost batch flushes: with two open, the first Dispose leaves 1, and the
		// second, at 0, resets every queued statement.
		if (Interlocked.Decrement(ref _RepartitioningLock) == 0)
		{
			foreach (var o in _ObjectsToCommitAfterRepartitioning)
				o.Reset();
			_ObjectsToCommitAfterRepartitioning.Clear();
		}
	}

	public bool CanRemove(ISourceRangeProvider Statement) => Statement != null && _ObjectsToCommitAfterRepartitioning.Contains(Statement);

	public bool IsValid(CommandOptions Editor)
	{
		if (Editor == null || _Context?.IsValid != true || Editor.Context != _Context)
			return false;
		return true;
	}

	/// <summary>
	/// Adds a statement after the last statement / before the first one, or next to the anchor statement if one is given
	/// </summary>
	public _StatementType InsertStatement2(InsertPosition Position, _StatementType Anchor, _NewStatementArgs Args, out int InsertionOffset)
	{
		ParseContext2 context = Describe();
		string[] lines = context.Lines;
		if (Anchor != null && Anchor.Owner != this)
		{
			Logger?.Log($"WARNING: Mismatching file object when using {Anchor} as anchor point", Constants.Warning);
			Anchor = default(_StatementType);
		}

		int line;
		if (Anchor == null)
		{
			if (Position == InsertPosition.After)
			{
				for (line = lines.Length; line > 0; line--)
				{
					string trimmed = lines[line - 1].Trim();
					if (trimmed != "" && !trimmed.StartsWith("#"))
						break;
				}
				if (line == 0)
					line = lines.Length;
			}
			else
			{
				// If no code line exists, the loop ends at the line count.
				for (line = 0; line < lines.Length; line++)
				{
					string trimmed = lines[line].Trim();
					if (trimmed != "" && !trimmed.StartsWith("#"))
						break;
				}
			}
		}
		else if (Position == InsertPosition.Before)
		{
			line = Anchor.Range.InclusiveStart.Line;
			// Steps up over blank lines directly above the anchor, but not over comments.
			while (line > 0 && string.IsNullOrEmpty(lines.TryGet(line - 1)?.Trim()))
				line--;
		}
		else
		{
			line = Anchor.Range.ExclusiveEnd.Line + 1;
			while (line < lines.Length - 1 && string.IsNullOrEmpty(lines[line].Trim()))
				line++;
		}

		var result = CreateStatement(context, Args, line, out InsertionOffset);
		// Until the next full reparse, the new statement is listed but not indexed by start line.
		_Statements.Add(result);
		return result;
	}

	public virtual void Dispose()
	{
	}

	protected enum ReparseAction
	{
		Reparse = 0,
		Compare = 1,
		Unavailable = 2,
		Reuse = 3,
	}
}
