using System;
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
