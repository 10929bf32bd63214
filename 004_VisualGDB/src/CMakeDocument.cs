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
		string[] arguments = request.Arguments.EnsureNotNull().Select(x => new CMakeArgument.CMakeArgumentValue(x, true).RawText).ToArray();
		string[] lines;
		if (request.MultiLine && arguments.Length > 2)
		{
			// NAME x, then "\tKEYWORD value" a line: the arguments go in pairs.
			var pairs = Enumerable.Range(0, (arguments.Length + 1) / 2).Select(i => string.Join(" ", arguments.Skip(i * 2).Take(2))).ToArray();
			lines = pairs.Select((p, i) => i == 0 ? request.Name + "(" + p : "\t" + p).ToArray();
			lines[lines.Length - 1] += ")";
		}
		else
			lines = new[] { request.Name + "(" + string.Join(" ", arguments) + ")" };

		var command = CMakeArgument.ParseCommands(lines, line)[0];
		CommandOptions editor = context.InsertLines(line, lines);
		insertionOffset = line;
		int lastLine = line + lines.Length - 1;
		return new CMakeStatement(this, command, SourceRange.Make(line, 0, lastLine, lines[lines.Length - 1].Length), null, editor);
	}

	/// <summary>
	/// The values of the file's set(name ...) statement (the first one outside an if() block,
	/// else the first one). A missing statement is made when the first value is added (with
	/// createNow, at once): before the first beforeCommand() statement (the variables that
	/// ESP-IDF's project.cmake reads are set before it is included), else at the start or the
	/// end of the file as position says.
	/// </summary>
	public VariableModel.IRegistry GetOrCreateVariable(string name, string beforeCommand, InsertPosition position, bool createNow)
	{
		var statements = Statements.Where(s => !s.IsDeleted && s.IsCommand("set") && s.Arguments.Count > 0 && s.Arguments[0].Text == name).ToArray();
		var result = new VariableValues(this, name, statements.FirstOrDefault(s => s.Condition == null) ?? statements.FirstOrDefault(), beforeCommand, position);
		if (createNow)
			result.GetOrCreateStatement();
		return result;
	}

	/// <summary>
	/// The values of one set() statement, in order; the CACHE and PARENT_SCOPE parts after them
	/// are not values. Removing the last value deletes the statement.
	/// </summary>
	public class VariableValues : VariableModel.IRegistry
	{
		readonly CMakeDocument _File;
		readonly string _Name;
		readonly string _BeforeCommand;
		readonly InsertPosition _Position;
		internal CMakeStatement Statement;

		public VariableValues(CMakeDocument file, string name, CMakeStatement statement, string beforeCommand, InsertPosition position)
		{
			_File = file;
			_Name = name;
			Statement = statement;
			_BeforeCommand = beforeCommand;
			_Position = position;
		}

		internal CMakeStatement GetOrCreateStatement()
		{
			if (Statement == null || Statement.IsDeleted)
			{
				var anchor = _BeforeCommand == null ? null : _File.Statements.FirstOrDefault(s => !s.IsDeleted && s.IsCommand(_BeforeCommand));
				Statement = _File.InsertStatement2(anchor == null ? _Position : InsertPosition.Before, anchor, new BuildRequest("set", _Name), out _);
			}
			return Statement;
		}

		/// <summary>
		/// Where the values end: before CACHE or PARENT_SCOPE, else at the end of the statement.
		/// </summary>
		internal int ValuesEnd
		{
			get
			{
				int end = 1;
				while (end < Statement.Arguments.Count && Statement.Arguments[end].Text != "CACHE" && Statement.Arguments[end].Text != "PARENT_SCOPE")
					end++;
				return end;
			}
		}

		public IEnumerable<VariableModel.INamed> Entries
		{
			get
			{
				if (Statement == null || Statement.IsDeleted)
					return new VariableModel.INamed[0];
				var result = new List<VariableModel.INamed>();
				for (int i = 1; i < ValuesEnd; i++)
					result.Add(new VariableValue(this, Statement.Arguments[i]));
				return result;
			}
		}

		public string[] Keys => Entries.Select(e => e.Label2).ToArray();

		/// <summary>
		/// Adds a value next to the given one, else at the end of the values (the start for
		/// Before).
		/// </summary>
		public VariableModel.INamed Find(VariableModel.INamed item, InsertPosition position, string name)
		{
			var statement = GetOrCreateStatement();
			int index = (item as VariableValue)?.Index ?? -1;
			if (index < 0)
				index = position == InsertPosition.After ? ValuesEnd : 1;
			else if (position == InsertPosition.After)
				index++;

			statement.Arguments.Insert(index, name);
			statement.SetValue(null);
			return new VariableValue(this, statement.Arguments[index]);
		}

		/// <summary>
		/// Removes the value (the name is the interface's); false when it is not one of these.
		/// </summary>
		public bool Contains(VariableModel.INamed item)
		{
			if (!(item is VariableValue value) || value.List != this)
				return false;
			int index = value.Index;
			if (index < 0)
				return false;

			Statement.Arguments.RemoveAt(index);
			if (ValuesEnd == 1)
				Statement.Delete();
			else
				Statement.SetValue(null);
			return true;
		}

		/// <summary>
		/// Makes the statement hold the given values: values no longer listed are removed where
		/// they stand, the new ones added at the end.
		/// </summary>
		public void Load(string[] keys)
		{
			var added = new List<string>(keys.EnsureNotNull());
			foreach (var entry in Entries.ToArray())
			{
				if (!added.Remove(entry.Label2))
					Contains(entry);
			}
			foreach (var value in added)
				Find(null, InsertPosition.After, value);
		}
	}

	/// <summary>
	/// One value of a set() statement; renaming it writes the statement back, and a null name
	/// removes it.
	/// </summary>
	public class VariableValue : VariableModel.INamed
	{
		public readonly VariableValues List;
		CMakeArgument _Argument;

		public VariableValue(VariableValues list, CMakeArgument argument)
		{
			List = list;
			_Argument = argument;
		}

		/// <summary>
		/// Where the value stands in its statement now; -1 once it was removed.
		/// </summary>
		public int Index => List.Statement?.Arguments.IndexOf(a => ReferenceEquals(a, _Argument)) ?? -1;

		public string Label2
		{
			get => _Argument.Text;
			set
			{
				if (value == null)
				{
					List.Contains(this);
					return;
				}
				int index = Index;
				if (index < 0)
					throw new Exception(_Argument.Text + " is no longer in " + List.Statement);
				_Argument = new CMakeArgument.CMakeArgumentValue(value, true);
				List.Statement.Arguments[index] = _Argument;
				List.Statement.SetValue(null);
			}
		}

		public override string ToString() => _Argument.Text;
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