/*
 * Turns text rules into editable properties over CMake statements and checks the edits on the
 * CMakeLists.txt on disk. The first test parses a statement table and a property tree, ties them
 * to one target through its build backtrace, then edits its sources, definitions and link
 * libraries, comparing the file after the steps. The Files factory keeps one CMakeDocument per
 * path and synchronizes it when it is asked again, so each request sees the edits made before it.
 * The second test feeds rules with faults and checks which are rejected, with what message, and
 * how the one valid rule is parsed. Each test instance owns a temporary directory that Dispose
 * deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dravidor.PropertyEngine;
using Xunit;

public class CMakeStatementRulesTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so every test gets its own GUID-named directory.
	/// </summary>
	readonly string _Dir = Path.Combine(Path.GetTempPath(), "cmake-rules-" + Guid.NewGuid().ToString("N"));

	public CMakeStatementRulesTests()
	{
		Directory.CreateDirectory(_Dir);
	}

	public void Dispose()
	{
		Directory.Delete(_Dir, true);
	}

	// The edit manager's open files: one document a path, brought in step on each request.
	class Files : IStatementFactory<CMakeStatement, BuildRequest>
	{
		readonly FileDocumentServices _Services = new FileDocumentServices();
		readonly Dictionary<string, CMakeDocument> _Documents = new Dictionary<string, CMakeDocument>();

		/// <summary>
		/// The first request for a path creates its document; later requests call Synchronize on
		/// the same one, so it is in step with the file before it is handed out again.
		/// </summary>
		public IStatementList<CMakeStatement, BuildRequest> CreateStatement(string path)
		{
			if (_Documents.TryGetValue(path, out var document))
				document.Synchronize();
			else
				_Documents[path] = document = new CMakeDocument(_Services, new FileLocation(path));
			return document;
		}
	}

	/// <summary>
	/// Each rule name starts a block whose fields say where statements come from, their shape
	/// (%target for the target, @* for the argument list), where a new one goes and its options;
	/// decl's insert is an error whose text the last assertion of the first test expects.
	/// </summary>
	const string StatementRules = @"
decl
	from: add_executable
	format: add_executable(%target @*)
	insert: error A target is declared once
defs
	from: refs.target_compile_definitions
	format: target_compile_definitions(%target PRIVATE @*)
	insert: after add_executable
	flags: DeleteOnEmpty
libs
	from: refs.target_link_libraries
	format: target_link_libraries(%target @*)
	insert: after add_executable
	groups: PUBLIC PRIVATE INTERFACE
";

	/// <summary>
	/// Each property gives a display name, its id in brackets and, after the colon, the statement
	/// rule it edits; Name is bound to the target argument of the sources statements, and Private
	/// libraries to the PRIVATE group of the libs property.
	/// </summary>
	const string PropertyRules = @"
General
	Target
		Sources[target.sources]: decl()
		Name[target.name] -> @target.sources.target
	Compiler
		Defines[cc.defines]: defs()
	Linker
		Libraries[ld.libs]: libs()
		Private libraries[ld.private] = @ld.libs.PRIVATE
";

	[Fact]
	public void TargetPropertiesEditTheStatementsTheRulesFind()
	{
		string file = Path.Combine(_Dir, "CMakeLists.txt");
		// The first add_executable names its target ${PROJECT_NAME}, not app, and
		// add_executable(other x.c) must come through the edits unchanged.
		File.WriteAllText(file, string.Join("\n",
			"project(demo C)",
			"add_executable(${PROJECT_NAME} main.c util.c)",
			"target_link_libraries(app m)",
			"add_executable(other x.c)",
			""));

		// The same keyword set goes to both parsers; the second test shows a %if block kept when
		// its keyword is in the set.
		var keywords = new HashSet<string> { "EXECUTABLE" };
		var router = StatementDefinitionParser.CreateStatementTable(StatementRules, null, keywords);
		var rules = new PropertyTreeParser(keywords, null).ParseText(PropertyRules);
		Assert.Empty(router.Exceptions);

		// The target's backtrace as the build reports it: its declaration and the statements that
		// add to it.
		var declaration = new TargetBacktraceEntry { RawFilePath = file, LineNumber = 2, StatementName = "add_executable" };
		var links = new TargetBacktraceEntry { RawFilePath = file, LineNumber = 3, StatementName = "target_link_libraries" };
		var logger = new IRewriteLogger("app", new[] { declaration }, new StatementReference { Backtrace = declaration, IsPrimary = true },
			new[] { new StatementReference { Backtrace = links, IsPrimary = true } }, null, _Dir, null);
		PropertySet properties = rules.CreateProperties(logger, new Files(), null, router, null);
		Assert.Empty(properties.ParserSettings);

		var sources = (VariableModel.IRegistry)properties.FindProperty("target.sources", true);
		var name = (VariableModel.IDisplayable)properties.FindProperty("target.name", true);
		// Label2 holds each argument's text, and only the arguments matched by @* are listed, not
		// the target name.
		Assert.Equal(new[] { "main.c", "util.c" }, sources.Entries.Select(x => x.Label2));
		Assert.Equal("${PROJECT_NAME}", name.Title);
		// Only the statement at the backtrace line backs the sources, not the add_executable for
		// other.
		Assert.Single(((StatementSet.Reference)sources).Set.Statements);

		// The expected file below shows the outcome of this block: first.c ahead of main.c, util.c
		// gone and "my file.c" appended in quotes because of its space.
		using (properties.BeginUpdate())
		{
			sources.Find(null, InsertPosition.After, "my file.c");
			Assert.True(sources.Contains(sources.Entries.First(x => x.Label2 == "util.c")));
			sources.Find(sources.Entries.First(), InsertPosition.Before, "first.c");
		}

		// A definition is added to a new statement after the declaration, and the statement goes
		// with its last value.
		var defines = (VariableModel.IRegistry)properties.FindProperty("cc.defines", true);
		Assert.Empty(defines.Entries);
		// No definitions statement exists yet, so the first value creates one after
		// add_executable, and its target is written as app rather than ${PROJECT_NAME}.
		defines.Find(null, InsertPosition.After, "DEBUG=1");
		defines.Find(null, InsertPosition.After, "TRACE");
		Assert.Contains("target_compile_definitions(app PRIVATE DEBUG=1 TRACE)", File.ReadAllText(file));
		// Load replaces the whole list of values, so DEBUG=1 goes and TRACE stays.
		defines.Load(new[] { "TRACE" });
		Assert.Contains("target_compile_definitions(app PRIVATE TRACE)", File.ReadAllText(file));
		// The expected file below holds no target_compile_definitions statement after this step,
		// in line with the DeleteOnEmpty flag of the defs rule.
		Assert.True(defines.Contains(defines.Entries.Single()));

		// Values in a keyword group: the group is made when missing and its keyword goes with its
		// last value.
		var libraries = (VariableModel.IRegistry)properties.FindProperty("ld.libs", true);
		var privateLibraries = (VariableModel.IRegistry)properties.FindProperty("ld.private", true);
		// target_link_libraries(app m) has no PRIVATE keyword yet, so it is added; values added
		// through ld.libs go before it, which is why the two lists below do not share entries.
		privateLibraries.Find(null, InsertPosition.After, "pthread");
		libraries.Find(null, InsertPosition.After, "dl");
		Assert.Equal(new[] { "m", "dl" }, libraries.Entries.Select(x => x.Label2));
		Assert.Equal(new[] { "pthread" }, privateLibraries.Entries.Select(x => x.Label2));
		// Renaming the name argument of each libs statement is what turns app into tool in the
		// expected text.
		foreach (StatementHandle handle in ((StatementSet.Reference)libraries).Set.Statements)
			handle.GetNameArgument().Text = "tool";

		Assert.Equal(string.Join("\n",
			"project(demo C)",
			"add_executable(${PROJECT_NAME} first.c main.c \"my file.c\")",
			"target_link_libraries(tool m dl PRIVATE pthread)",
			"add_executable(other x.c)",
			""), File.ReadAllText(file));

		// Inserting another declaration runs decl's error inserter, which throws with the text
		// given after "error" in the rule.
		Assert.Equal("A target is declared once", Assert.Throws<Exception>(() => ((StatementSet.Reference)sources).Set.Definition.Inserter.Insert(null, logger, new BuildRequest("add_executable"))).Message);
	}

	[Fact]
	public void BadStatementRulesAreReportedAndTheOthersKept()
	{
		// GCC is the only keyword, so the %if GCC block is parsed.
		var parser = new StatementDefinitionParser(new HashSet<string> { "GCC" }, null);
		StatementDefinition[] rules = parser.ParseStatements(string.Join("\n",
			"nofrom",
			"\tformat: add_library(%target @*)",
			"noarray",
			"\tfrom: add_library",
			"\tformat: add_library(%target STATIC)",
			"badinsert",
			"\tfrom: add_library",
			"\tformat: add_library(%target @*)",
			"\tinsert: somewhere add_library",
			"%if GCC",
			"opts(kind)",
			"\tfrom: refs.target_compile_options, file:{dir}/flags.cmake",
			"\tformat: target_compile_options(%target kind @*)",
			"\tsubformat: %mode=ON[Yes]|OFF[No] @flags",
			"%endif"));

		// The expected strings pair the line of each rejected rule's name with its message: nofrom
		// lacks from, noarray's format does not end in @*, and badinsert's insert position is not
		// one the parser knows.
		Assert.Equal(new[] { "1: Missing 'from' field", "3: Last component in the statement format should be '@*'", "6: Invalid 'insert'" },
			parser.h.Select(e => e.BackTrace.LineNumber + ": " + e.Message));
		StatementDefinition opts = rules.Single();
		Assert.Equal("target_compile_options", opts.FormatType);
		// The rule name opts(kind) declares kind as a parameter, so that word in the format is
		// parsed as a parameter component rather than literal text.
		Assert.IsType<StatementDefinition.FormatComponent.ParameterComponent>(opts.Format[1]);
		// The two comma-separated sources give one selector each: refs. yields the all-matching
		// selector, and file: the path selector.
		Assert.Equal(new[] { typeof(StatementSelector.AllMatchingSelector), typeof(StatementSelector.PathStatementSelector) }, opts.Dependencies.Select(d => d.GetType()));
		Assert.Equal("flags", opts.Contents.SlaveList);
		// Each alternative of %mode contributes the bracketed type of its value, in order: Yes for
		// ON and No for OFF.
		Assert.Equal(new[] { "Yes", "No" }, opts.Contents.Items.Single().Selector.Select(v => v.Type));
		// opts has no insert field, so inserting a new statement throws.
		Assert.Throws<Exception>(() => opts.Inserter.Insert(null, default(IRewriteLogger), new BuildRequest("target_compile_options")));
	}
}
