using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A CMakeLists.txt (or .cmake file) read into its statements for editing. New statements are
/// inserted as single lines; the rest of the file keeps its text.
/// </summary>
public class CMakeDocument : StatementContainer<CMakeStatement, BuildRequest>, IStatementList<CMakeStatement, BuildRequest>
{
	public CMakeDocument(IDocumentServices files, FileLocation location)
		: base(files, location, null)
	{
		Synchronize();
	}

	protected override IEnumerable<CMakeStatement> ParseStatements(string[] lines)
	{
		// Each statement keeps an editor over its lines, so it follows the edits made above it.
		ParseContext2 context = Describe();
		bool sameText = context?.Lines.SequenceEqual(lines) ?? false;
		var result = new List<CMakeStatement>();
		var conditions = new Stack<CMakeStatement>();
		foreach (var command in CMakeArgument.ParseCommands(lines))
		{
			string name = command.Name.ToLower();
			// elseif/else end the block before them and start their own.
			if ((name == "endif" || name == "elseif" || name == "else") && conditions.Count > 0)
				conditions.Pop();

			var range = SourceRange.Make(command.StartLine, 0, command.EndLine, lines[command.EndLine].Length);
			var statement = new CMakeStatement(this, command, range, conditions.Count > 0 ? conditions.Peek() : null, sameText ? context.CreateEditor(range) : null);
			result.Add(statement);
			if (name == "if" || name == "elseif" || name == "else")
				conditions.Push(statement);
		}

		return result;
	}

	protected override CMakeStatement CreateStatement(ParseContext2 context, BuildRequest request, int line, out int insertionOffset)
	{
		string text = request.Name + "(" + string.Join(" ", request.Arguments.EnsureNotNull().Select(x => new CMakeArgument.CMakeArgumentValue(x, true).RawText)) + ")";
		var command = CMakeArgument.ParseCommands(new[] { text }, line)[0];
		CommandOptions editor = context.InsertLines(line, new[] { text });
		insertionOffset = line;
		return new CMakeStatement(this, command, SourceRange.Make(line, 0, line, text.Length), null, editor);
	}
}

/// <summary>
/// One command of a CMakeLists.txt as an editable statement: its name and arguments and the if()
/// block it stands in. Changing its arguments marks it changed; SetValue writes it back over its
/// lines in the layout it was read with.
/// </summary>
public class CMakeStatement : FileStatement<CMakeArgument.CMakeCommand, CMakeDocument>, ISourceRangeProvider
{
	readonly string _OriginalText;

	public CMakeStatement(CMakeDocument file, CMakeArgument.CMakeCommand command, SourceRange range, CMakeStatement condition, CommandOptions editor)
		: base(file, command, range, editor)
	{
		_OriginalText = command.GetOriginalText();
		Condition = condition;
		Arguments = new ArgumentList(this);
	}

	/// <summary>
	/// Where the statement stands now: its editor follows the lines inserted or removed above it
	/// since the file was read, so a statement used as an anchor places new ones right.
	/// </summary>
	SourceRange ISourceRangeProvider.Range
	{
		get
		{
			CommandOptions editor = GetEditor();
			return SourceRange.Make(editor.StartLine, 0, editor.StartLine + Math.Max(editor.LineCount, 1) - 1, 0);
		}
	}

	public string Name => rawStatement.Name;

	/// <summary>
	/// True for a call of the named command (CMake command names are not case-sensitive).
	/// </summary>
	public bool IsCommand(string name) => string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);

	public override string Text => Name;

	/// <summary>
	/// The if(), elseif() or else() statement whose block holds this one; null outside any.
	/// </summary>
	public CMakeStatement Condition { get; }

	public ArgumentList Arguments { get; }

	protected override string[] RenderLines()
	{
		var writer = new CMakeArgument.StatementWriter(_OriginalText);
		rawStatement.WriteTo(writer);
		return writer.GetLines();
	}

	/// <summary>
	/// True once the statement was deleted: its lines are gone from the file.
	/// </summary>
	public bool IsDeleted => GetEditor().LineCount == 0;

	protected override CMakeArgument.CMakeCommand ParseFromLines(string[] lines, int startLine)
	{
		// A deleted statement has no lines left to read; it keeps what it held.
		if (lines.Length == 0)
			return rawStatement;
		return CMakeArgument.ParseCommands(lines, startLine).FirstOrDefault() ?? throw new Exception($"Failed to reparse statement at {File.FileName}:{startLine + 1}");
	}

	/// <summary>
	/// The statement's arguments, edited by value; comments between them keep their places.
	/// </summary>
	public class ArgumentList : IEnumerable<CMakeArgument>
	{
		readonly CMakeStatement _Statement;

		internal ArgumentList(CMakeStatement statement)
		{
			_Statement = statement;
		}

		List<CMakeArgument> Items => _Statement.rawStatement.Arguments;

		public int Count => Items.Count;

		public CMakeArgument this[int index]
		{
			get => Items[index];
			set
			{
				Items[index] = value;
				_Statement.MarkChanged();
			}
		}

		/// <summary>
		/// Removes the first argument with the given value and returns its index, or -1 when no
		/// argument has it.
		/// </summary>
		public int Remove(string text)
		{
			int index = Items.FindIndex(x => x.Text == text);
			if (index >= 0)
				RemoveAt(index);
			return index;
		}

		public void RemoveAt(int index)
		{
			Items.RemoveAt(index);
			_Statement.MarkChanged();
			// A comment that ended the removed argument's line goes with it.
			var comments = _Statement.rawStatement.Comments;
			comments.RemoveAll(x => x.ArgumentsBefore == index + 1 && !x.OwnLine);
			foreach (var comment in comments)
				if (comment.ArgumentsBefore > index)
					comment.ArgumentsBefore--;
		}

		public void Insert(int index, string text)
		{
			Items.Insert(index, new CMakeArgument.CMakeArgumentValue(text, true));
			_Statement.MarkChanged();
			foreach (var comment in _Statement.rawStatement.Comments)
				if (comment.ArgumentsBefore > index)
					comment.ArgumentsBefore++;
		}

		public IEnumerator<CMakeArgument> GetEnumerator() => Items.GetEnumerator();

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}