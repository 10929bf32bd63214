/*
 * Exercises the CMake document editor on real files: each test writes CMakeLists-style text, loads
 * it into a CMakeDocument, edits statements through their argument lists and compares the exact
 * file text afterwards. Argument edits reach the file only when the statement's SetValue is
 * called, so every edit sequence here ends with that call. The parser test works on line arrays
 * without any file.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

public class CMakeDocumentTests
{
	/// <summary>
	/// Matches a set_source_files_properties statement, in any letter case, whose last three
	/// arguments are PROPERTIES HEADER_FILE_ONLY TRUE; reversing puts them at indexes 2, 1, 0. For
	/// set_source_files_properties(a.c PROPERTIES HEADER_FILE_ONLY TRUE) the reversed texts start
	/// true, header_file_only, properties, so it matches. A statement with fewer than three
	/// arguments fails the length check.
	/// </summary>
	static bool IsHeaderFileOnly(CMakeStatement statement)
	{
		string[] last = statement.Arguments.Reverse().Take(3).Select(x => x.Text.ToLower()).ToArray();
		return statement.Name.ToLower() == "set_source_files_properties" && last.Length == 3 && last[0] == "true" && last[1] == "header_file_only" && last[2] == "properties";
	}

	// Excludes a file the way the edit manager does: reuse the first unconditional
	// HEADER_FILE_ONLY statement, else insert one above the first statement.
	static void Exclude(CMakeDocument document, string path)
	{
		// Only statements with no enclosing condition are candidates, so the one inside if(WIN32)
		// in the first test is never reused. The first Exclude call there inserts a new statement
		// under the top comment, and the second call reuses it.
		CMakeStatement statement = document.Statements.Where(x => x.Condition == null).FirstOrDefault(IsHeaderFileOnly);
		if (statement == null)
			statement = document.InsertStatement2(InsertPosition.Before, null, new BuildRequest("set_source_files_properties", "PROPERTIES", "HEADER_FILE_ONLY", "TRUE"), out int unused);
		// Removing before inserting keeps the path only once and moves it to the front; Remove on
		// an absent path just returns -1. Excluding a.c and then "my file.c" gives "my file.c"
		// a.c, and the path with a space is written quoted.
		statement.Arguments.Remove(path);
		statement.Arguments.Insert(0, path);
		statement.SetValue(null);
	}

	[Fact]
	public void EditsStatementsAndKeepsTheRestOfTheFile()
	{
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(dir);
		string file = Path.Combine(dir, "CMakeLists.txt");
		try
		{
			// CRLF endings and a final empty entry give a trailing newline, and the expected text
			// keeps both, so edits keep the file's line ending.
			File.WriteAllText(file, string.Join("\r\n",
				"# top comment",
				"cmake_minimum_required(VERSION 3.15)",
				"project(demo C)",
				"if(WIN32)",
				"  set_source_files_properties(win.c PROPERTIES HEADER_FILE_ONLY TRUE)",
				"endif()",
				"add_executable(demo",
				"\tmain.c   # entry",
				"\tutil.c",
				"\told.c",
				")",
				"") );

			var files = new FileDocumentServices();
			var document = new CMakeDocument(files, new FileLocation(file));
			Assert.Equal("if", document.Statements.Single(x => x.Name == "set_source_files_properties").Condition.Name);

			Exclude(document, "a.c");
			Exclude(document, "my file.c");
			CMakeStatement project = document.Statements.Single(x => x.Name == "project");
			// The out value is the zero-based line of the new statement: comment 0, inserted
			// set_source_files_properties 1, cmake_minimum_required 2, project 3, so the new
			// statement is on 4. A request with only a name is written with empty parentheses.
			document.InsertStatement2(InsertPosition.After, project, new BuildRequest { Name = "find_test_framework" }, out int line);
			Assert.Equal(4, line);

			// The statement below the inserted lines still edits its own lines.
			CMakeStatement executable = document.Statements.Single(x => x.Name == "add_executable");
			// Remove returns the index of the removed argument (demo is 0, main.c is 1) or -1 when
			// the argument is absent. Inserting new.c at 1 puts it on main.c's former line, and
			// the trailing comment on that line goes away with main.c.
			Assert.Equal(1, executable.Arguments.Remove("main.c"));
			Assert.Equal(-1, executable.Arguments.Remove("none.c"));
			executable.Arguments.Insert(1, "new.c");
			executable.SetValue(null);

			Assert.Equal(string.Join("\r\n",
				"# top comment",
				"set_source_files_properties(\"my file.c\" a.c PROPERTIES HEADER_FILE_ONLY TRUE)",
				"cmake_minimum_required(VERSION 3.15)",
				"project(demo C)",
				"find_test_framework()",
				"if(WIN32)",
				"  set_source_files_properties(win.c PROPERTIES HEADER_FILE_ONLY TRUE)",
				"endif()",
				"add_executable(demo",
				"\tnew.c",
				"\tutil.c",
				"\told.c",
				")",
				""), File.ReadAllText(file));

			// A file changed outside the editor is read again, and a later edit applies to it.
			File.WriteAllText(file, "add_library(lib STATIC x.c)\n");
			// Moves the write time forward so that the file rewritten outside the document counts
			// as newer than the text read before; the document is then created again over the same
			// services.
			File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
			document = new CMakeDocument(files, new FileLocation(file));
			CMakeStatement library = document.Statements.Single();
			library.Arguments.Remove("x.c");
			library.Arguments.Insert(library.Arguments.Count, "y.c");
			library.SetValue(null);
			Assert.Equal("add_library(lib STATIC y.c)\n", File.ReadAllText(file));
		}
		finally
		{
			Directory.Delete(dir, true);
		}
	}

	[Fact]
	public void ParsesQuotedBracketAndNestedArgumentsAndRefusesBrokenText()
	{
		var commands = CMakeArgument.ParseCommands(new[]
		{
			"if((A OR B) AND \"x\\\"y\")",
			"  message([==[multi",
			"line]==] #[[ note ]] end $(CC)x)",
			"endif()",
		});

		Assert.Equal(new[] { "if", "message", "endif" }, commands.Select(x => x.Name));
		// The inner parentheses of if() become separate ( and ) arguments, and the escaped quote
		// in the quoted argument is unescaped to x"y.
		Assert.Equal(new[] { "(", "A", "OR", "B", ")", "AND", "x\"y" }, commands[0].Arguments.Select(x => x.Text));
		// The bracket argument keeps its text across the line break, joined with \n; the bracket
		// comment is dropped; $(CC)x stays one unquoted argument.
		Assert.Equal(new[] { "multi\nline", "end", "$(CC)x" }, commands[1].Arguments.Select(x => x.Text));
		Assert.Equal(1, commands[1].StartLine);
		Assert.Equal(2, commands[1].EndLine);
		// Assert.Throws needs the exact type, so an unclosed parenthesis and an unterminated quote
		// are both reported as a plain Exception.
		Assert.Throws<Exception>(() => CMakeArgument.ParseCommands(new[] { "add_executable(app main.c" }));
		Assert.Throws<Exception>(() => CMakeArgument.ParseCommands(new[] { "set(A \"open" }));
	}

	[Fact]
	public void SourceGroupsAreCreatedRenamedAndTheirFilesMoved()
	{
		string file = Path.GetTempFileName();
		try
		{
			File.WriteAllText(file, string.Join("\n",
				"add_executable(app main.c drv/a.c drv/b.c)",
				"source_group(\"Sources\\Drivers\" FILES drv/a.c drv/b.c)",
				"source_group(TREE ${CMAKE_CURRENT_SOURCE_DIR} FILES main.c)",
				""));
			var document = new CMakeDocument(new FileDocumentServices(), new FileLocation(file));
			var editor = new SourceGroupEditor(document);
			// The TREE form has no group name and is not listed.
			Assert.Equal(new[] { "Sources\\Drivers" }, editor.Groups.Select(x => x.Name));
			Assert.False(editor.GetOrCreateGroup("Sources/Main", false).Exists);

			// Moving a file: added to the new group, removed from the others.
			SourceGroupEditor.SourceGroup main = editor.GetOrCreateGroup("Sources/Main", true);
			main.AddFiles(new[] { "drv/a.c", "drv/a.c" }, true);
			// Sources/Drivers finds the group written as Sources\Drivers, so both separators name
			// the same group.
			SourceGroupEditor.SourceGroup drivers = editor.GetOrCreateGroup("Sources/Drivers", false);
			drivers.RenameFile("drv/a.c", null, false);
			drivers.Statement.SetValue(null);
			// Only the file name changes and the directory part stays, which gives drv/c.c.
			drivers.RenameFile("drv/b.c", "c.c", true);
			main.Rename("Sources/Core");
			main.Statement.SetValue(null);

			Assert.Equal(new[] { "drv/c.c" }, drivers.Files);
			Assert.Equal(string.Join("\n",
				"add_executable(app main.c drv/a.c drv/b.c)",
				"source_group(\"Sources\\Drivers\" FILES drv/c.c)",
				"source_group(Sources/Core FILES drv/a.c)",
				"source_group(TREE ${CMAKE_CURRENT_SOURCE_DIR} FILES main.c)",
				""), File.ReadAllText(file));

			drivers.Statement.Delete();
			Assert.DoesNotContain("Drivers", File.ReadAllText(file));
			Assert.Throws<Exception>(() => drivers.Statement.SetValue(null));

			// The document read again after the edits keeps its statements and drops the deleted group.
			document.Synchronize();
			Assert.Equal(new[] { "Sources/Core" }, editor.Groups.Select(x => x.Name));
			Assert.Equal("drv/a.c", editor.Groups.Single().Files.Single());
		}
		finally
		{
			File.Delete(file);
		}
	}

	[Fact]
	public void MultiLineStatementsPutEachKeywordOnALineOfItsOwn()
	{
		string file = Path.GetTempFileName();
		try
		{
			File.WriteAllText(file, "add_executable(app main.c)\n");
			var document = new CMakeDocument(new FileDocumentServices(), new FileLocation(file));
			CMakeStatement statement = document.InsertStatement2(InsertPosition.After, null,
				new BuildRequest("add_embedded_resource", "NAME", "logo", "SOURCE", "img/logo 1.png", "TARGETS", "app") { MultiLine = true }, out int line);

			Assert.Equal(1, line);
			// MultiLine keeps the first keyword and its value on the opening line and starts each
			// later keyword on a new tab-indented line; the path containing a space is quoted.
			// Replacing CRLF makes the check independent of the line ending that was written.
			Assert.Equal("add_executable(app main.c)\nadd_embedded_resource(NAME logo\n\tSOURCE \"img/logo 1.png\"\n\tTARGETS app)\n", File.ReadAllText(file).Replace("\r\n", "\n"));
			Assert.Equal(new[] { "NAME", "logo", "SOURCE", "img/logo 1.png", "TARGETS", "app" }, statement.Arguments.Select(x => x.Text));

			// The inserted statement is edited in its own lines (a resource renamed).
			statement.Arguments.Remove("logo");
			// Removing logo leaves NAME at 0, so inserting at 1 puts banner right after NAME, and
			// the line layout stays as it was.
			statement.Arguments.Insert(1, "banner");
			statement.SetValue(null);
			Assert.Equal("add_executable(app main.c)\nadd_embedded_resource(NAME banner\n\tSOURCE \"img/logo 1.png\"\n\tTARGETS app)\n", File.ReadAllText(file).Replace("\r\n", "\n"));

			// A statement of one keyword and its value stays on one line.
			document.InsertStatement2(InsertPosition.After, null, new BuildRequest("include", "x.cmake") { MultiLine = true }, out line);
			Assert.EndsWith("\tTARGETS app)\ninclude(x.cmake)\n", File.ReadAllText(file).Replace("\r\n", "\n"));
		}
		finally
		{
			File.Delete(file);
		}
	}
}
