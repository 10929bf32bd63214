/*
 * Exercises the C/C++ code-sense pieces one at a time through their public entry points: line
 * lexing and bracket pairing, statement reading and formatting, preprocessor outlining,
 * .clang-format comparison, binary export and table readers, logging, flag filtering and
 * reference-navigation planes. Most tests build their input in memory, call one method and compare
 * the result with literal expected strings, so those strings are the behaviour a change must keep.
 * Tests that write to the file system or the registry clean up in a finally block. Small nested
 * classes implement engine interfaces over fixed data so the readers can run without a parse. The
 * last test fills private fields of ReferenceSearch through reflection.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Xunit;
using ZalmeZa.Editor.Coordinates;

public class CodeSenseTests
{
    /// <summary>
    /// Renders each token as its type name, a colon and the slice of the line it covers, so one
    /// lexer result can be compared with one string array; GetText is given the line the tokens
    /// were cut from.
    /// </summary>
    static string[] Texts(string line, Lexer2.Token[] tokens)
    {
        return tokens.Select(t => t.Type + ":" + t.GetText(line)).ToArray();
    }

    [Fact]
    public void LexerSplitsALineIntoTypedTokens()
    {
        var lexer = new Lexer2(null, null, false);
        // The state is passed by ref so the lexer can hand back what is still open at the end of a
        // line; Whitespace is what the tests pass for a fresh line and expect back when nothing
        // stays open.
        var state = Lexer2.TokenType.Whitespace;
        // Through the C# escapes the lexer sees a string literal holding an escaped quote,
        // followed by a trailing line comment.
        string line = "if (p->count >= 10) return \"a\\\"b\"; // done";
        // As expected here, numbers come out as Identifier, ';' as Operator, -> and >= stay single
        // tokens, and the escaped quote does not end the string literal.
        Assert.Equal(new[] {
            "Keyword:if", "Bracket:(", "Identifier:p", "Operator:->", "Identifier:count", "Operator:>=", "Identifier:10", "Bracket:)",
            "Keyword:return", "StringLiteral:\"a\\\"b\"", "Operator:;", "Comment:// done" }, Texts(line, lexer.Tokenize(line, ref state, 0)));
        // The line comment does not carry over, so the state is back at Whitespace.
        Assert.Equal(Lexer2.TokenType.Whitespace, state);
    }

    [Fact]
    public void LexerCarriesABlockCommentToTheNextLine()
    {
        var lexer = new Lexer2(null, null, false);
        var state = Lexer2.TokenType.Whitespace;
        Assert.Equal(new[] { "Identifier:x", "Comment:/* open" }, Texts("x /* open", lexer.Tokenize("x /* open", ref state, 0)));
        Assert.Equal(Lexer2.TokenType.Comment, state);
        Assert.Equal(new[] { "Comment:still */", "Identifier:y" }, Texts("still */ y", lexer.Tokenize("still */ y", ref state, 0)));
        Assert.Equal(Lexer2.TokenType.Whitespace, state);
    }

    [Fact]
    public void LexerReadsIncludeDirectivesAndMacros()
    {
        // The dictionary names DEBUG as a known macro, which is why it is typed PreprocessorMacro
        // in the #if line below.
        var lexer = new Lexer2(new System.Collections.Generic.Dictionary<string, int> { { "DEBUG", 1 } }, null, false);
        var state = Lexer2.TokenType.Whitespace;
        string include = "# include <stdio.h>";
        // With true as the last argument, '#', the space and 'include' merge into one directive
        // token, and the angle-bracket path is typed as an include argument.
        Assert.Equal(new[] { "PreprocessorDirective:# include", "IncludeDirectiveArgument:<stdio.h>" }, Texts(include, lexer.Tokenize(include, ref state, true)));
        // With false the '#' stands alone and include is an ordinary identifier, yet <stdio.h> is
        // still typed as an include argument.
        Assert.Equal(new[] { "PreprocessorDirective:#", "Identifier:include", "IncludeDirectiveArgument:<stdio.h>" }, Texts(include, lexer.Tokenize(include, ref state, false)));
        string ifdef = "#if DEBUG > 0";
        // After #if the known macro is typed PreprocessorMacro, while the literal 0 stays an
        // Identifier.
        Assert.Equal(new[] { "PreprocessorDirective:#if", "PreprocessorMacro:DEBUG", "Operator:>", "Identifier:0" }, Texts(ifdef, lexer.Tokenize(ifdef, ref state, 0)));
    }

    [Fact]
    public void SplitLinesFollowsContinuedDirectives()
    {
        var lexer = new Lexer2(null, null, false);
        string text = "#define A \\\n  1\nint b;\n";
        // The two-argument form is expected to yield only the logical line at the offset: the
        // backslash joins the first physical line to the second, and the second has none.
        var lines = lexer.SplitLines(text, 0).ToArray();
        // The first line ends with a backslash, the second does not, so enumeration stops there.
        Assert.Equal(2, lines.Length);
        Assert.True(lines[0].Line.IsTerminated);
        Assert.False(lines[1].Line.IsTerminated);

        // The three-argument form runs to the given end offset, here the whole text, so all three
        // physical lines are lexed.
        var all = lexer.SplitLines(text, 0, text.Length).ToArray();
        // With directives skipped and trivia trimmed, only the tokens of 'int b;' remain; the
        // continued #define is skipped as a whole, its second line included.
        var tokens = lexer.EnumerateTokens(all, trimTrivia: true, skipDirectives: true).ToArray();
        Assert.Equal(new[] { "int", "b", ";" }, tokens.Select(t => t.Value).ToArray());
        // Trimmed trivia stays on the token as its Prefix: the single space between int and b.
        Assert.Equal(" ", tokens[1].Prefix);
        // Coordinates are zero-based line and column: b is on the third physical line, at column 4
        // after 'int '.
        Assert.Equal(new ZalmeZa.Editor.Coordinates.SourceCoordinates(2, 4), tokens[1].Start);
    }

    [Fact]
    public void SplitLinesStartsAtTheLineHoldingTheOffset()
    {
        var lexer = new Lexer2(null, null, false);
        string text = "a;\nb c\n";
        // Offsets in "a;\nb c\n": a is 0, ';' 1, the line break 2, b 3, the space 4 and c 5, so
        // starting at 5 leaves b out.
        var lines = lexer.SplitLines(text, 5, text.Length).ToArray();
        // Lexing starts at offset 5 ("c"), and offsets of the tokens still count from the line start.
        Assert.Equal("c", lines[0].Tokens.Single().GetText(lines[0].Line.Text));
        // An offset at the very start of a line begins with that line, not with the end of the one before.
        lines = lexer.SplitLines(text, 3, text.Length).ToArray();
        // Offset 3 is the b right after the first line break, so the first returned line is "b c"
        // with both its tokens.
        Assert.Equal(new[] { "b", "c" }, lines[0].Tokens.Select(t => t.GetText(lines[0].Line.Text)).ToArray());
        // At the end of a last line without a line break, that line is still returned.
        Assert.Single(lexer.SplitLines("x", 1).ToArray());
    }

    [Fact]
    public void TokenizerPairsBracketsAndReportsUnbalancedOnes()
    {
        // The Settings class below supplies lowercase letters, digits and underscore as word
        // characters, and three bracket kinds.
        var tokenizer = new Tokenizer(new Settings());
        bool error = false;
        // In the expected tokens the single-quoted 'x y' becomes one token without its quotes, and
        // the comma is a token of its own.
        var tokens = tokenizer.TokenizeString("f(a[1], 'x y');", ref error, false, true);
        Assert.False(error);
        Assert.Equal(new[] { "f", "(", "a", "[", "1", "]", ",", "x y", ")", ";" }, tokens.Select(t => t.Text).ToArray());
        // Indices: f 0, '(' 1, a 2, '[' 3, 1 4, ']' 5, ',' 6, 'x y' 7, ')' 8, ';' 9; each opening
        // bracket records the index of its partner.
        Assert.Equal(8, tokens[1].PairIndex);
        Assert.Equal(5, tokens[3].PairIndex);
        // The search steps over a paired bracket's contents, so the comma inside f(...) is found
        // only when the search starts inside the brackets.
        Assert.Equal(-1, Tokenizer.FindText(tokens, 0, tokens.Length - 1, ","));
        // Starting at index 2, inside f(...), the search meets the comma at 6 before any bracket
        // has to be stepped over.
        Assert.Equal(6, Tokenizer.FindText(tokens, 2, tokens.Length - 1, ","));

        // A '(' closed by ']' sets the flag passed by ref; error is still false from the call
        // above, so only this call can have set it.
        tokenizer.TokenizeString("g(x]", ref error, false, true);
        Assert.True(error);
    }

    // Reads every top-level statement of a C/C++ text, formats it at level 0 and returns the
    // reformatted text (four spaces per level).
    static string Format(string text, CppEngine.Statements.StatementFormattingSettings settings, out CppEngine.Statements.StatementReader reader)
    {
        var lexer = new Lexer(null, false);
        // The same token sequence feeds both the edit buffer and the reader, so parsed statements
        // and edits refer to the same tokens.
        var tokens = lexer.EnumerateTokens(lexer.SplitLines(text, 0, text.Length), true, true);
        // The buffer holds the original text and its tokens and collects the formatting changes;
        // ExistingCode is passed as the dialect and four spaces form one indent step.
        var buffer = new CppEngine.Statements.EditBuffer(text, tokens, CppEngine.Statements.Dialect.ExistingCode, "    ");
        // The reader is assigned to the out parameter before the loop, so callers can still
        // inspect its Errors after the using block has disposed it.
        using (reader = new CppEngine.Statements.StatementReader(tokens, true, settings, null, -1, -1))
        {
            CppEngine.Statements.SyntaxNode statement;
            // ParseStatement returns null once no statement remains; each statement is formatted
            // at nesting level 0 into the shared buffer.
            while ((statement = reader.ParseStatement()) != null)
                statement.Format(settings, 0, buffer);
        }
        // Apply turns the collected changes into the reformatted text.
        return buffer.Apply();
    }

    [Fact]
    public void FormatterLaysOutAFunctionBody()
    {
        // Input with missing spaces, braces on the header line, a misindented else and a for loop
        // with an empty body.
        string text = "void f(int a,int b) {\nif(a>b){\nreturn a;\n}\n  else return b;\nfor(;;);\n}\n";
        // With the defaults, function and control-block braces go on their own lines, binary
        // operators and keyword parentheses are spaced, and the empty body of for(;;) moves to its
        // own indented line.
        Assert.Equal("void f(int a, int b)\n{\n    if (a > b)\n    {\n        return a;\n    }\n    else return b;\n    for (;;)\n        ;\n}\n",
            Format(text, CppEngine.Statements.StatementFormattingSettings.Default, out _));

        // With braces kept on their lines and 'else' after the closing brace.
        var settings = CppEngine.Statements.StatementFormattingSettings.Default;
        // Keep leaves the function's opening brace where the input had it, Remove pulls
        // control-block braces up to the header line, Else false puts else right after the closing
        // brace, and RemoveSpaces turns 'a < 0' into 'a<0'.
        settings.NewLines.Functions = CppEngine.Statements.StatementFormattingSettings.NewLineMode.Keep;
        settings.NewLines.ControlBlocks = CppEngine.Statements.StatementFormattingSettings.NewLineMode.Remove;
        settings.NewLines.Else = false;
        settings.Spacing.BinaryOperators = CppEngine.Statements.StatementFormattingSettings.SpacingMode.RemoveSpaces;
        // The expected output also joins unary minus and ++ to their operands, and has no final
        // line break because the input had none.
        Assert.Equal("int g(int a) {\n    if (a<0) {\n        a = -a;\n    } else {\n        a++;\n    }\n}",
            Format("int g(int a) {\n  if (a < 0)\n{\na = - a;\n}\nelse\n  {\na ++;}\n}", settings, out _));
        // A block whose braces share a line is left where it is in existing code.
        Assert.Equal("int h() {\n    if (x)\n{ y(); }\n}", Format("int h() {\nif (x)\n{ y(); }\n}", settings, out _));
    }

    [Fact]
    public void FormatterIndentsClassMembersEnumValuesAndCaseLabels()
    {
        // A class with an access label, an enum split over two lines and a switch inside an inline
        // method.
        string text = "class A : public B {\npublic:\nint x;\nenum E{X,\nY};\nvoid f() { switch(x) {\ncase 1:\nbreak;\ndefault:\nx = 0;\n} }\n};\n";
        // The defaults leave the access label at the class's indent, put each enum value on its
        // own line one level in, and indent case labels one level inside the switch with their
        // statements one level further.
        Assert.Equal("class A : public B\n{\npublic:\n    int x;\n    enum E\n    {\n        X,\n        Y\n    };\n    void f()\n    {\n        switch (x)\n        {\n            case 1:\n                break;\n            default:\n                x = 0;\n        }\n    }\n};\n",
            Format(text, CppEngine.Statements.StatementFormattingSettings.Default, out _));
    }

    [Fact]
    public void StatementReaderReportsAndSkipsWhatItCannotRead()
    {
        CppEngine.Statements.StatementReader reader;
        // A case label without its ':' fails the whole function; the reader records where.
        Format("void f() { switch (x) { case 1 break; } }", CppEngine.Statements.StatementFormattingSettings.Default, out reader);
        // Exactly one error is expected, carrying a message and the token at which the reader
        // recorded it.
        var error = reader.Errors.Single();
        Assert.Equal("Expected ':' after the case expression", error.Message);
        // The recorded token is the ';' after break, not break itself.
        Assert.Equal(";", error.Token.Value);

        // A stray ')' after a top-level statement is skipped (and left as it is), and the statements
        // after it are read.
        Assert.Equal("a );\nb = 1;", Format("a ) ;\nb=1;", CppEngine.Statements.StatementFormattingSettings.Default, out reader));
    }

    [Fact]
    public void ABreakInsideATryBlockBelongsToTheLoopAroundIt()
    {
        // A while loop whose body holds a try block with a break, followed by a catch clause.
        string text = "while (x) { try { break; } catch (int e) { } }";
        var lexer = new Lexer(null, false);
        var tokens = lexer.EnumerateTokens(lexer.SplitLines(text, 0, text.Length), true, true);
        using (var reader = new CppEngine.Statements.StatementReader(tokens, true, CppEngine.Statements.StatementFormattingSettings.Default, null, -1, -1))
        {
            // The whole while statement is parsed and wrapped as a control block.
            var block = new SyntaxSessions.ControlBlock(reader.ParseStatement());
            // Each keyword's text is cut out by character offsets; try and catch are expected to
            // be absent, so the break is tied to the enclosing while.
            Assert.Equal(new[] { "while", "break" }, block.Keywords.Select(k => text.Substring(k.InclusiveStart.CharOffset, k.ExclusiveEnd.CharOffset - k.InclusiveStart.CharOffset)).ToArray());
        }
    }

    [Fact]
    public void ArduinoPrototypesGoBeforeTheFirstFunction()
    {
        // The comment holds a two-byte character, so the byte offset is one more than the
        // character offset of 'void'.
        string sketch = "#include <Arduino.h>\n// na\u00efve sketch\nint led = 13;\nvoid setup() {\n  pinMode(led, OUTPUT);\n}\n";
        var point = PrototypeInjectionLocator.FindInjectionPoint("a.ino", new SourceText(sketch), "PROTOTYPES", null);
        Assert.Equal(sketch.IndexOf("void") + 1, point.ByteOffset);
        Assert.Equal("a.ino", point.FilePath);

        // Without a function, the first line of code is used.
        sketch = "#define X 1\n\nint a = X;\n";
        // After '#define X 1' and a blank line, the first line of code starts at the 'int' of 'int
        // a = X;'; this text is all ASCII, so the byte offset equals IndexOf.
        Assert.Equal(sketch.IndexOf("int"), PrototypeInjectionLocator.FindInjectionPoint("b.ino", new SourceText(sketch), "P", null).ByteOffset);
    }

    [Fact]
    public void CodeAssistanceSettingsKeepTheirFormattingOptionsInTheRegistry()
    {
        // Two formatting options are changed from their defaults, and Catch is left alone.
        var settings = new CppProjectEngine.Settings.CppLanguageServiceSettings();
        settings.Formatting.NewLines.Else = false;
        settings.Formatting.Indentation.IndentLabels = CppEngine.Statements.StatementFormattingSettings.LabelIndentation.Half;
        try
        {
            // Save writes the settings under the current user's registry key; Load reads them back
            // into a new object.
            settings.Save();
            var loaded = CppProjectEngine.Settings.CppLanguageServiceSettingsLoader.Load();
            Assert.False(loaded.Formatting.NewLines.Else);
            Assert.Equal(CppEngine.Statements.StatementFormattingSettings.LabelIndentation.Half, loaded.Formatting.Indentation.IndentLabels);
            // A value left at its default is not stored, and loads as the default.
            Assert.True(loaded.Formatting.NewLines.Catch);
        }
        finally
        {
            // Removes the key tree Save wrote; false means no exception when the key is already
            // absent, so cleanup also works when Save failed.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(CppProjectEngine.Settings.CppLanguageServiceSettingsLoader.RegistryPath, false);
        }
    }

    /// <summary>
    /// Zero-based lines used by the tests: the includes are 0 and 1, #if is 3, its f spans 4 to 7,
    /// #else is 8, the other f spans 9 to 12, and #endif is 13.
    /// </summary>
    const string ConditionalSource =
        "#include <stdio.h>\n" +
        "#include \"config.h\"\n" +
        "\n" +
        "#if defined(USE_A)\n" +
        "int f(void)\n" +
        "{\n" +
        "    return 1;\n" +
        "}\n" +
        "#else\n" +
        "int f(void)\n" +
        "{\n" +
        "    return 2;\n" +
        "}\n" +
        "#endif\n";

    /// <summary>
    /// Builds the engine results that ConditionalTracker.ParseBlocks consumes: one skipped range,
    /// and one LineStatus per given text placed at the first occurrence of that text in
    /// ConditionalSource.
    /// </summary>
    static ConditionalTracker.ParseResult ParseConditionalSource(params string[] parsedTokens)
    {
        // The engine skipped the #if branch: the range runs from its '#' to the end of the #else line.
        int skipStart = ConditionalSource.IndexOf("#if");
        // The end offset lies just past the #else keyword, before that line's break.
        int skipEnd = ConditionalSource.IndexOf("#else") + "#else".Length;
        var parsed = new DependencyReader.ParseResults
        {
            SkippedRanges = new[] { OutlineNodeKey.Create(skipStart, skipEnd) },
            Tokens = parsedTokens.Select(t => new LineStatus { Offset = ConditionalSource.IndexOf(t) }).ToArray(),
        };
        // Both grouping thresholds are 2, matching the two #include lines in the source.
        var settings = new CppEngine.Outlining.StructuralParserSettings { IncludeGroupingThreshold = 2, DefineGroupingThreshold = 2 };
        return ConditionalTracker.ParseBlocks("main.c", new SourceText(ConditionalSource), parsed, true, settings);
    }

    /// <summary>
    /// Builds a scalar entry from a key and a value; Scalar and its base Entry each expose a member
    /// named c, so the value is set through the Scalar type and the key through a cast to Entry.
    /// </summary>
    static ClangFormatSettingsDocument.Entry Scalar(string key, string value)
    {
        var entry = new ClangFormatSettingsDocument.Entry.Scalar { c = value };
        ((ClangFormatSettingsDocument.Entry)entry).c = key;
        return entry;
    }

    [Fact]
    public void ClangFormatFileNestsIndentedEntriesAndReportsWhatDiffersFromAReference()
    {
        var config = new ClangFormatConfig(new[] {
            "---",
            "BasedOnStyle: llvm",
            "BraceWrapping:",
            "  AfterClass: true",
            "  AfterEnum: false # keep",
            "ColumnLimit: 0",
            "...",
        });

        // Indentation becomes nesting: the two indented keys belong to BraceWrapping, so the top
        // level holds three entries.
        ClangFormatSettingsDocument document = config.ToDocument();
        Assert.Equal(new[] { "BasedOnStyle", "BraceWrapping", "ColumnLimit" }, document.c.Select(e => e.c).ToArray());
        var braces = Assert.IsType<ClangFormatSettingsDocument.Entry.Mapping>(document.c[1]);
        Assert.Equal(new[] { "AfterClass", "AfterEnum" }, braces.b.Select(e => e.c).ToArray());
        // The trailing '# keep' comment is not part of the stored value.
        Assert.Equal("false", ((ClangFormatSettingsDocument.Entry.Scalar)braces.b[1]).c);

        // The reference differs on purpose: AfterClass is false, AfterStruct and IndentWidth exist
        // only here, and ColumnLimit only in the config.
        var reference = new ClangFormatSettingsDocument();
        reference.c.Add(Scalar("BasedOnStyle", "llvm"));
        reference.c.Add(new ClangFormatSettingsDocument.Entry.Mapping { c = "BraceWrapping", b = new[] { Scalar("AfterClass", "false"), Scalar("AfterEnum", "false"), Scalar("AfterStruct", "true") } });
        reference.c.Add(Scalar("IndentWidth", "4"));

        var issues = config.Compare(reference);
        Assert.Equal(new[] {
            "Changed at line 3 :   AfterClass: false",
            "Unchanged at line 4 :   AfterStruct: true",
            "Missing at line 5 : ",
            "Unchanged at line 5 : IndentWidth: 4" }, issues.Select(i => i.ToString()).ToArray());
    }

    [Fact]
    public void ClangFormatValueKeepsAQuotedHashAndAChangedLineKeepsItsComment()
    {
        // The CommentPragmas value is single-quoted and holds a '#', while ColumnLimit carries a
        // real trailing comment.
        var config = new ClangFormatConfig(new[] { "---", "CommentPragmas: '^ #pragma'", "ColumnLimit: 80 # wide", "..." });

        // The quoted value is kept whole, quotes included, so a '#' inside quotes does not start a
        // comment.
        Assert.Equal("'^ #pragma'", ((ClangFormatSettingsDocument.Entry.Scalar)config.ToDocument().c[0]).c);

        var reference = new ClangFormatSettingsDocument();
        reference.c.Add(Scalar("CommentPragmas", "'^ #pragma'"));
        reference.c.Add(Scalar("ColumnLimit", "100"));
        Assert.Equal(new[] { "Changed at line 2 : ColumnLimit: 100 # wide" }, config.Compare(reference).Select(i => i.ToString()).ToArray());
    }

    [Fact]
    public void OutlineOfAFileWithConditionalBranchesMarksTheSkippedBranchInactive()
    {
        // The engine saw the condition on the #if line and the code of the #else branch.
        var result = ParseConditionalSource("USE_A", "return 2");

        // Lines 4..7 (the body of the #if branch) are hidden.
        var run = Assert.Single(result.SkippedRanges);
        Assert.Equal(4, run.Delta);
        Assert.Equal(4, run.Count);

        // Blocks come in source order: the include group, the #if directive, its f, the #else
        // directive and its f.
        Assert.Equal(new[] { "#IncludeGroup", "#if", "f", "#else", "f" }, result.Blocks.Select(b => b.Kind).ToArray());
        // With thresholds of 2, the two includes appear as one block summarized as '2 includes'.
        Assert.Equal("2 includes", result.Blocks[0].Summary.FullText);
        var branches = result.Blocks.OfType<PreprocessorSyntaxNode.DirectiveNode>().ToArray();
        Assert.True(branches[0].IsInContext);
        Assert.False(branches[1].IsInContext);
        Assert.Equal(new SourceRange(new SourceCoordinates(3, 0), new SourceCoordinates(7, 1)), branches[0].GetRange(HighlightStyle.Header));
        Assert.Equal(12, branches[1].End.Coordinates.Line);

        // A function body folds from after its signature to after its closing brace.
        var body = (PreprocessorSyntaxNode.ConditionalGroupNode)result.Blocks[2];
        // The summary gives f with its parameter list and a space before the parenthesis, using
        // default label options.
        Assert.Equal("f (void)", body.GetSummary(default(CodeOutline.LabelOptions)).FullText);
        // The lambda maps each value to itself, so the fold range comes back unconverted.
        OutlineNode fold = body.CreateInfo(new DocumentHighlightContext(), c => c);
        Assert.Equal("{...}", fold.collapsed);
        Assert.Equal(new SourceRange(new SourceCoordinates(4, 11), new SourceCoordinates(7, 1)), fold.source_range);

        // Include paths keep their delimiters, angle brackets or quotes.
        Assert.Equal(new[] { "<stdio.h>", "\"config.h\"" }, result.Includes.Select(i => i.IncludePath).ToArray());
    }

    [Fact]
    public void SkippedRangeHoldingAParsedTokenIsNotHidden()
    {
        // A token inside the body means the engine compiled that code, so the range is wrong.
        var result = ParseConditionalSource("return 1");

        // With 'return 1' reported as parsed, the skipped range is not trusted, so no run of
        // hidden lines is produced.
        Assert.Empty(result.SkippedRanges);
        // Every directive node then reports IsInContext as false.
        Assert.All(result.Blocks.OfType<PreprocessorSyntaxNode.DirectiveNode>(), b => Assert.False(b.IsInContext));
    }

    /// <summary>
    /// Word characters are only lowercase ASCII letters, digits and underscore; the brackets are
    /// parentheses, square brackets and braces.
    /// </summary>
    class Settings : Tokenizer.ITokenizerSettings
    {
        public string WordChars { get { return "abcdefghijklmnopqrstuvwxyz0123456789_"; } }
        public string OpenBrackets { get { return "([{"; } }
        public string CloseBrackets { get { return ")]}"; } }
    }

    [Fact]
    public void ClangTargetIsPickedFromTheMacrosOfTheTuningFile()
    {
        // A fresh directory per run, named by a new GUID, so this tuning file cannot clash with
        // another test's.
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString());
        System.IO.Directory.CreateDirectory(dir);
        try
        {
            // arm expects two macros; x86_64 expects one and brings an extra -m64 flag.
            var info = new CppEngine.ClangEngineTuningInfo
            {
                KnownTargets = new[]
                {
                    new CppEngine.ClangEngineTuningInfo.KnownTarget { ID = "arm", ExpectedMacros = new[] { "__arm__", "__thumb__" } },
                    new CppEngine.ClangEngineTuningInfo.KnownTarget { ID = "x86_64", ExpectedMacros = new[] { "__x86_64__" },
                        AdditionalFlags = new[] { new CppEngine.ClangEngineTuningInfo.AdditionalFlag { Flag = "-m64" } } },
                }
            };
            // The tuning info is saved under ClangEngineTuningInfo.FileName inside the directory
            // later passed to BuildTargetFlags.
            BSPEngine.XmlTools.SaveObject(info, System.IO.Path.Combine(dir, CppEngine.ClangEngineTuningInfo.FileName));
            // Turns macro names into code-model macro entries holding only a key, and returns the
            // flags chosen for them as an array.
            System.Func<string[], string[]> flags = names => ClangTargetFlags.BuildTargetFlags(dir,
                names.Select(n => new Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry.PreprocessorMacro { Key = n })).ToArray();

            // __arm__ alone does not satisfy arm, which also expects __thumb__; __x86_64__
            // satisfies x86_64, and the expected result is the target x86_64-pc-win32 followed by
            // -m64.
            Assert.Equal(new[] { "--target=x86_64-pc-win32", "-m64" }, flags(new[] { "__arm__", "_WIN32", "__x86_64__" }));
            // Macro order does not matter; arm has no extra flags, so the target flag stands
            // alone.
            Assert.Equal(new[] { "--target=arm" }, flags(new[] { "__thumb__", "__arm__" }));
            // A partial match picks no target and yields no flags at all.
            Assert.Empty(flags(new[] { "__thumb__" }));
        }
        finally
        {
            System.IO.Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ClangTargetSharingAMacroWithALaterTargetIsStillPicked()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString());
        System.IO.Directory.CreateDirectory(dir);
        try
        {
            // arm and armv8 both expect __arm__; only arm's full set is given below.
            var info = new CppEngine.ClangEngineTuningInfo
            {
                KnownTargets = new[]
                {
                    new CppEngine.ClangEngineTuningInfo.KnownTarget { ID = "arm", ExpectedMacros = new[] { "__arm__", "__thumb__" } },
                    new CppEngine.ClangEngineTuningInfo.KnownTarget { ID = "armv8", ExpectedMacros = new[] { "__arm__", "__ARM_ARCH_8A__" } },
                }
            };
            BSPEngine.XmlTools.SaveObject(info, System.IO.Path.Combine(dir, CppEngine.ClangEngineTuningInfo.FileName));

            // arm is picked although armv8, listed later, also expects __arm__.
            Assert.Equal(new[] { "--target=arm" }, ClangTargetFlags.BuildTargetFlags(dir,
                new[] { "__arm__", "__thumb__" }.Select(n => new Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry.PreprocessorMacro { Key = n })).ToArray());
        }
        finally
        {
            System.IO.Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Appends the four bytes of value in the machine's byte order, as BitConverter gives them.
    /// </summary>
    static void PutInt(List<byte> data, int value) => data.AddRange(BitConverter.GetBytes(value));

    /// <summary>
    /// Writes a string as its UTF-8 byte count followed by those bytes, so multibyte characters
    /// count by bytes, not characters.
    /// </summary>
    static void PutString(List<byte> data, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        PutInt(data, bytes.Length);
        data.AddRange(bytes);
    }

    [Fact]
    public void ExportedEntityValuesComeBackInTheOrderOfTheNamesWithTheirNamesSplitOut()
    {
        // Builds an export by hand: a file table, then named top-level values, each a name
        // followed by a one-byte tag and its payload.
        var data = new List<byte>();
        PutInt(data, 1);                        // file table: one file
        PutInt(data, 0); PutString(data, "main.cpp");
        PutInt(data, 2);                        // two top-level values
        PutString(data, "ns::A<int>::f(int, char)");
        data.Add(6);                            // object
        PutInt(data, 1); PutString(data, "Function");
        PutInt(data, 2);                        // two properties
        PutString(data, "$FQN"); data.Add(2); PutString(data, "ns::A<int>::f(int, char)");
        // The two ints of Declaration are read back below as file main.cpp, entry 0 of the file
        // table, and position 120.
        PutString(data, "Declaration"); data.Add(3); PutInt(data, 0); PutInt(data, 120);
        PutString(data, "counter");
        data.Add(5); PutInt(data, 1);           // a list holding a reference to the first value
        PutString(data, "0"); data.Add(7); PutString(data, "ns::A<int>::f(int, char)");

        // Values come back in the order of the requested names; a name absent from the export
        // leaves null in its slot.
        var values = ObjectDeserializer.ReadArrayByNames(data.ToArray(), new[] { "counter", "missing", "ns::A<int>::f(int, char)" });

        var function = Assert.IsType<RefactorScript.DataValue2.ObjectValue>(values[2]);
        // QualifiedName drops template arguments and parameters, UniqueName keeps the full $FQN
        // string, and ShortName is the last segment.
        Assert.Equal("ns::A::f", ((RefactorScript.DataValue2.StringValue)function["QualifiedName"]).Value);
        Assert.Equal("ns::A<int>::f(int, char)", ((RefactorScript.DataValue2.StringValue)function["UniqueName"]).Value);
        Assert.Equal("f", ((RefactorScript.DataValue2.StringValue)function["ShortName"]).Value);
        Assert.Equal("f", function.Name);
        // The Declaration pair comes back as a symbol value whose file is looked up in the file
        // table.
        var declaration = Assert.IsType<RefactorScript.DataValue2.SymbolValue>(function["Declaration"]);
        Assert.Equal("main.cpp", declaration.File);
        Assert.Equal(120, declaration.Position);
        Assert.Null(values[1]);
        // The list's reference resolves to the very same object as the function value.
        Assert.Same(function, Assert.IsType<RefactorScript.DataValue2.ListValue>(values[0]).Items.Single());
    }

    [Fact]
    public void ANullValueInTheSymbolDumpIsReadAsNullAndTheRestStillDecodes()
    {
        // An empty file table, then two values, the first with tag 0.
        var data = new List<byte>();
        PutInt(data, 0);                        // no files
        PutInt(data, 2);                        // two top-level values
        PutString(data, "empty"); data.Add(0);  // null
        PutString(data, "name"); data.Add(2); PutString(data, "main");

        var values = ObjectDeserializer.ReadDictionary(data.ToArray(), true);

        // The null value keeps its name as a key, and the value after it still decodes.
        Assert.Null(values["empty"]);
        Assert.Equal("main", ((RefactorScript.DataValue2.StringValue)values["name"]).Value);
    }

    [Fact]
    public void IncludeDataStopsAtTheFirstTruncatedRecord()
    {
        // Include data: a version int, then per file its name, an entry count and that many
        // records of an int and one byte.
        var data = new List<byte>();
        PutInt(data, 7);                        // version
        PutString(data, "a.h");
        PutInt(data, 2);
        PutInt(data, 10); data.Add(0x11);
        PutInt(data, 42); data.Add(0x20);
        PutString(data, "b.h");
        PutInt(data, 3);                        // claims three entries, holds one
        PutInt(data, 5); data.Add(0);

        var parsed = new CppSession.DependencyData(data.ToArray(), data.Count);
        var includes = parsed.ParseIncludes();

        Assert.Equal(7u, parsed.Version);
        // Only a.h's two records come back; b.h is dropped whole because its records stop short of
        // the count it claims, so even its one complete record is not kept.
        Assert.Equal(new[] { "a.h: +10", "a.h: +42" }, includes.Select(i => i.ToString()).ToArray());
        Assert.True(includes[0].IsMarked);
        Assert.True(includes[0].IsResolved);
        Assert.False(includes[1].IsMarked);
        // A two-byte buffer cannot hold the four-byte version, and Version then reports
        // uint.MaxValue.
        Assert.Equal(uint.MaxValue, new CppSession.DependencyData(new byte[2], 2).Version);
    }

    [Fact]
    public void SourceRangeEndingAtTheLastTokenTakesThatTokenWhole()
    {
        string text = "// \u00e9t\u00e9\nint counter = 0;\nint total(int a, int b) { return a + b; }\n";
        // With the UTF-8 byte order mark in front, byte offsets exceed character offsets by 3 on
        // the first line and by 5 after it, the two é letters adding one byte each.
        var bytes = new List<byte> { 0xEF, 0xBB, 0xBF };
        bytes.AddRange(Encoding.UTF8.GetBytes(text));
        // SourceText is built from the raw bytes, BOM included, and ToByteOffset converts
        // character indices of text into offsets in those bytes.
        var source = new SourceText(bytes.ToArray());
        int line = text.IndexOf("int total");
        // As clang gives it: the start of "int" and the start of the closing brace, in bytes of the
        // file (BOM and the two-byte letters included).
        int start = source.ToByteOffset(line);
        int end = source.ToByteOffset(text.IndexOf('}'));

        // end points at the first byte of '}', yet the expected text includes that brace.
        Assert.Equal("int total(int a, int b) { return a + b; }", source.o(start, end, new Lexer(null)));
        // With start and end both at counter, the expected text is the whole identifier.
        Assert.Equal("counter", source.o(source.ToByteOffset(text.IndexOf("counter")), source.ToByteOffset(text.IndexOf("counter")), new Lexer(null)));
    }

    [Fact]
    public void QualifiedNamesSplitAtScopesOutsideBrackets()
    {
        // The comma and the :: inside map<...> do not split the name, and the parameter list is
        // not a segment.
        var name = Localizer.t("std::map<int, std::string>::find(const int &)");
        Assert.Equal(new[] { "std", "map<int, std::string>", "find" }, name.Segments.Select(s => s.Name).ToArray());
        Assert.Equal("std::map::find", name.q(MemberFlags.d | MemberFlags.i));

        name = Localizer.t("ns::Outer::operator<(const Outer &)");
        // The '<' of operator< does not open a bracket, so the name still splits into three
        // segments and the parameters come out separately.
        Assert.Equal(new[] { "ns", "Outer", "operator<" }, name.Segments.Select(s => s.Name).ToArray());
        Assert.Equal("const Outer &", name.Parameters);
        Assert.Equal("operator<", name.q(MemberFlags.g));
        Assert.Equal("ns::Outer::operator<", name.q(MemberFlags.d | MemberFlags.i | MemberFlags.b));
        // Both calls start from the same name; one expected string keeps the template argument
        // list and the other the parameter list.
        Assert.Equal("Outer<T>::f", Localizer.i("Outer<T>::f(T)", MemberFlags.d));
        Assert.Equal("Outer::f(T)", Localizer.i("Outer<T>::f(T)", MemberFlags.i));
    }

    [Fact]
    public void AFunctionLikeMacroWithoutItsParenthesisKeepsTheTokenAfterIt()
    {
        var joiner = new TextJoiner();
        // Defines F as a function-like macro with parameter x whose body is x.
        var definition = joiner.ParseMacroDefinition(new TextJoiner.SourceText("m.h", "F(x) x\n"), 0, "F");
        // At the call site F is followed by '+', not by '('.
        var tokens = joiner.ParseMacroCall(new TextJoiner.SourceText("m.c", "F + y\n"), 0).ToArray();
        // The lookup resolves only the name F; every other name gets null.
        var expanded = joiner.ExpandMacros(tokens, (name, line) => name == "F" ? definition : null);
        // F becomes a single marker token with an error text, and '+' and y are kept as they were
        // instead of being taken as arguments.
        Assert.Equal(new[] { "<<Missing '(' in macro expansion>>", "+", "y" }, expanded.Select(t => t.Value).ToArray());
    }

    [Fact]
    public void SymbolIndexTablesReadBackWhatWasWrittenAndRejectPartialEntries()
    {
        var values = new MeldeTia.Collections.CompactArray<int>(2, 3, 2);
        values.Add(7);
        values.Add(-1);
        values.Add(1 << 20);
        var stream = new System.IO.MemoryStream();
        var writer = new System.IO.BinaryWriter(stream);
        // Three tables go into one stream and are read back in the same order they were written.
        TableSerializer.WriteIntArray(writer, values);
        TableSerializer.WriteRawTable(writer, new RawTable(3, new byte[] { 1, 2, 3, 4, 5 }));
        // A table of 4-byte entries whose length is 6 bytes.
        TableSerializer.WriteTable(writer, new byte[6], 4);
        writer.Flush();
        stream.Position = 0;
        var reader = new System.IO.BinaryReader(stream);

        // ReadTable reads back the int array written by WriteIntArray.
        var table = TableSerializer.ReadTable(reader);
        var raw = TableSerializer.ReadRawTable(reader);
        // The third table's length, 6, is not a multiple of its entry size, 4, so reading it
        // throws with both numbers in the message.
        var ex = Assert.Throws<Exception>(() => TableSerializer.ReadTable(reader));

        Assert.Equal(new[] { 7, -1, 1 << 20 }, Enumerable.Range(0, table.Length).Select(i => table[i]).ToArray());
        Assert.Equal(3, raw.c);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, raw.a());
        Assert.Equal("Inconsistent table length: 6/4", ex.Message);
    }

    /// <summary>
    /// Formats each entry as component, kind and text only, with no time or duration, so the lines
    /// are the same on every run.
    /// </summary>
    class LineBackend : EntryLogger.ILogBackend
    {
        public IEnumerable<string> LogLineFromArbitraryThread(EntryLogger.EntryType type, EntryLogger.Component component, string text, DateTime time, TimeSpan? duration, Exception exception)
        {
            return new[] { component + " " + type + ": " + text };
        }
        /// <summary>
        /// Returning null: these tests track no parses.
        /// </summary>
        public IDisposable CreateParseTracker() => null;
        public void ResetRelativeTime() { }
    }

    /// <summary>
    /// Runs the given writes against a logger over an in-memory stream and returns the lines
    /// written.
    /// </summary>
    static string[] LogLines(Action<EntryLogger> write)
    {
        var stream = new System.IO.MemoryStream();
        var writer = new System.IO.StreamWriter(stream);
        var log = new EntryLogger(writer) { Backend = new LineBackend() };
        write(log);
        // Flushing moves the StreamWriter's buffered text into the stream before its bytes are
        // read.
        writer.Flush();
        // Entries are separated by Environment.NewLine; empty pieces, such as the one after the
        // last line break, are dropped.
        return Encoding.UTF8.GetString(stream.ToArray()).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
    }

    [Fact]
    public void CodeSenseLogWritesEachComponentsEntriesWithTheirKind()
    {
        var lines = LogLines(log =>
        {
            // Entries of this scope carry the ProjectBackend component.
            var backend = log.CreateScope(EntryLogger.Component.ProjectBackend);
            // Constants.Minor is expected to print as Info.
            backend.Log("Closed source file: main.c", Constants.Minor);
            backend.Log("Cannot update arguments for main.c: file not in project", Constants.Warning);
            // An exception entry joins the exception's message and the context text with a space.
            backend.LogException(new System.IO.IOException("access denied"), "while trying load .clang-format");
            // The cancellation gets no line: four entries are written and three lines are
            // expected.
            backend.LogException(new OperationCanceledException(), "cancelled");
        });
        Assert.Equal(new[] {
            "ProjectBackend Info: Closed source file: main.c",
            "ProjectBackend Warning: Cannot update arguments for main.c: file not in project",
            "ProjectBackend Exception: access denied while trying load .clang-format" }, lines);
    }

    [Fact]
    public void EngineDiagnosticsAreLoggedByTheirSeverity()
    {
        var lines = LogLines(log =>
        {
            // Severity 0 prints as Error, 1 as Warning and 2 as Info, each under the CodeDatabase
            // component.
            log.LogDiagnostic(new EngineMessage.Diagnostic { Severity = 0, Text = "main.c:3: unknown type name 'foo'" });
            log.LogDiagnostic(new EngineMessage.Diagnostic { Severity = 1, Text = "unused variable 'x'" });
            log.LogDiagnostic(new EngineMessage.Diagnostic { Severity = 2, Text = "indexing done" });
        });
        Assert.Equal(new[] {
            "CodeDatabase Error: main.c:3: unknown type name 'foo'",
            "CodeDatabase Warning: unused variable 'x'",
            "CodeDatabase Info: indexing done" }, lines);
    }

    [Fact]
    public void SourceConfigurationTablesListTheFilesAndWriteEqualFlagSetsOnce()
    {
        // Three entries: two files whose first chunks hold the same flags, and one with no flags.
        var codec = new ProjectDataCodec.Codec();
        codec.WriteEntry("/src/main.c", new CppProjectEngine.Interfaces.CompilerFlagsForCodeSense(new CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense(new[] { "-DDEBUG", "-Iinc" })));
        codec.WriteEntry("/src/util.c", new CppProjectEngine.Interfaces.CompilerFlagsForCodeSense(
            new CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense(new[] { "-DDEBUG", "-Iinc" }),
            new CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense(new[] { "-O2" })));
        // A file with null flags is still listed, with zero flag sets.
        codec.WriteEntry("/src/gen.c", null);
        var tables = codec.ToTables();

        // main.c: name, 1 set, set offset; util.c: name, 2 sets, set offsets; gen.c: name, 0 sets.
        var entries = Enumerable.Range(0, tables.Contents.Length / 4).Select(i => BitConverter.ToInt32(tables.Contents, i * 4)).ToArray();
        // 3 ints for main.c, 4 for util.c and 2 for gen.c make 9.
        Assert.Equal(9, entries.Length);
        // The set counts sit at index 1, 4 and 8, each right after its file's name.
        Assert.Equal(new[] { 1, 2, 0 }, new[] { entries[1], entries[4], entries[8] });
        // main.c's set offset equals util.c's first one, so the equal flag set was written once
        // and shared.
        Assert.Equal(entries[2], entries[5]);
        // util.c's second set, holding -O2, has an offset of its own.
        Assert.NotEqual(entries[5], entries[6]);

        var files = ProjectDataCodec.Codec.ReadSourceFiles(tables.Contents, tables.Symbols);
        // Enumeration order is not relied on; the paths are sorted ordinally before comparing.
        Assert.Equal(new[] { "/src/gen.c", "/src/main.c", "/src/util.c" }, files.EnumerateAllSourceFilesFromAnyThread().Select(f => f.Path.FullPath).OrderBy(f => f, StringComparer.Ordinal).ToArray());
    }

    [Fact]
    public void CommentTaskCacheRewrittenShorterInPlaceReadsBackOnlyTheNewEntries()
    {
        // The project's task scan rewrites CommentTasks.dat with File.OpenWrite, which keeps the
        // old bytes behind a shorter payload.
        string path = System.IO.Path.GetTempFileName();
        try
        {
            // One UTC time for every entry, so the read-back timestamp can be compared exactly.
            var when = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
            // Three old entries, the first with a long task text, make the first write longer than
            // the second.
            var old = Enumerable.Range(0, 3).Select(i => new Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection { FilePath = "/src/old" + i + ".c", Timestamp = when }).ToArray();
            old[0].Tasks.Add(new Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection.Task { Text = "TODO: a very long text that makes the old file longer", Line = 1, Character = 2 });
            using (var fs = System.IO.File.OpenWrite(path))
                Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection.Serialize(old, new System.IO.BinaryWriter(fs));

            var current = new Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection { FilePath = "/src/main.c", Timestamp = when };
            current.Tasks.Add(new Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection.Task { Text = "FIXME", Line = 7, Character = 4 });
            // OpenWrite does not truncate, so the bytes of the first write beyond the end of the
            // second stay in the file.
            using (var fs = System.IO.File.OpenWrite(path))
                Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection.Serialize(new[] { current }, new System.IO.BinaryWriter(fs));

            List<Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection> read;
            // DeserializeAll is expected to stop after the entries of the latest write and ignore
            // the stale tail behind them.
            using (var fs = System.IO.File.OpenRead(path))
                read = Dravidor.LanguageServices.Interfaces.CommentBasedTaskCollection.DeserializeAll(new System.IO.BinaryReader(fs));
            // Exactly one collection, with its path, time and task intact.
            var only = Assert.Single(read);
            Assert.Equal("/src/main.c", only.FilePath);
            Assert.Equal(when, only.Timestamp);
            Assert.Equal("FIXME@7:4", string.Join(",", only.Tasks.Select(t => t.Text + "@" + t.Line + ":" + t.Character)));
        }
        finally
        {
            System.IO.File.Delete(path);
        }
    }

    [Fact]
    public void FlagsReachingTheEngineKeepOnlyRelevantFlagsWithTheirArgumentsAndFilesWithoutFlagsTakeTheDefaults()
    {
        // The filter is built from a list holding -ffreestanding, one holding -include, one of
        // prefixes -I, -D and -std=, and a rule turning standard year 2a into 20.
        var filter = new CppProjectEngine.Settings.CFLAGSFilters(new[] { "-ffreestanding" }, new[] { "-include" }, new[] { "-I", "-D", "-std=" },
            new[] { new CppEngine.LanguageStandardSubstitutionRule { OldStandardYear = "2a", NewStandardYear = "20" } });
        var factory = new CppProjectEngine.Settings.CompilerFlagFactory(null);
        // Defaults are prepared for each value of the bool: -DC_FILE with -O2 for true, -DCPP_FILE
        // with -fno-rtti for false.
        factory.Prepare(new CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense(new[] { "-DC_FILE", "-O2" }), true, filter);
        factory.Prepare(new CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense(new[] { "-DCPP_FILE", "-fno-rtti" }), false, filter);

        var own = new CppProjectEngine.Interfaces.CompilerFlagsForCodeSense(new CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense(
            new[] { "-Iinc", "-mcpu=cortex-m4", "-include", "cfg.h", "-std=c++2a", "-Wall", "-ffreestanding", "-DX=1" }));
        // Of the file's own flags, -mcpu and -Wall are dropped, cfg.h stays with its -include,
        // -std=c++2a becomes -std=c++20, and the order is kept.
        Assert.Equal(new[] { "-Iinc", "-include", "cfg.h", "-std=c++20", "-ffreestanding", "-DX=1" }, factory.PrepareArguments(own, false, filter).AllFlags);
        // With no flags of its own a file takes the defaults prepared for its bool value, and of
        // those only the -D flag survives the filter.
        Assert.Equal(new[] { "-DC_FILE" }, factory.PrepareArguments(null, true, filter).AllFlags);
        Assert.Equal(new[] { "-DCPP_FILE" }, factory.PrepareArguments(null, false, filter).AllFlags);
    }

    [Fact]
    public void AFileOverrideRemovedFromTheProfileIsDroppedUnderThePathItWasAddedWith()
    {
        // The directory is only used as the base for relative paths; it is never created.
        string projectDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "proj");
        var flags = new CppProjectEngine.Interfaces.CompilerFlagsForCodeSense(new CppProjectEngine.Interfaces.CompilerFlagChunkForCodeSense(new[] { "-DSHARED" }));
        // The override path leads out of the project directory through '..'.
        var withOverride = new GalleRio.CppEngine.CodeSenseProfile { PerFileConfigurations = new[] { new GalleRio.CppEngine.CodeSenseProfile.PerFileConfiguration { FilePathRelativeToProject = "../shared/util.c", CompilerArgumentsOverride = flags } } };

        var added = Assert.Single(CppProjectEngine.Interfaces.CodeSenseProfileComparer.ComputePendingFileUpdates(projectDir, null, withOverride));
        var removed = Assert.Single(CppProjectEngine.Interfaces.CodeSenseProfileComparer.ComputePendingFileUpdates(projectDir, withOverride, new GalleRio.CppEngine.CodeSenseProfile()));
        // The removal carries the same key as the addition, so the override added under that path
        // can be dropped.
        Assert.Equal(added.Key, removed.Key);
        // A null value marks the file's override as removed.
        Assert.Null(removed.Value);
    }

    class LineTokens : SyntaxSessions.SourceText
    {
        readonly string _Line;
        public readonly IEnumerable<SyntaxSessions.ScanToken> Tokens;

        public LineTokens(string line)
        {
            _Line = line;
            var state = Lexer2.TokenType.Whitespace;
            // ToArray materializes the tokens once, so each Reverse call below walks the same
            // tokens.
            Tokens = new Lexer2(null, null, false).Tokenize(line, ref state, 0).Select(t => new SyntaxSessions.ScanToken { Line = 0, Token = t }).ToArray();
        }

        /// <summary>
        /// Token text is cut out of the stored line.
        /// </summary>
        public string GetText(SyntaxSessions.ScanToken token) => token.Token.GetText(_Line);
    }

    [Fact]
    public void CallChainBeforeTheCaretIsReadBackwardsToItsStartAndNestedCallsAreNotTakenAsText()
    {
        // Completion after "." or "->" takes the expression before it (ProjectCodeSense.GetCompletions).
        var line = new LineTokens("x = obj.items[2].");
        // Tokens are fed in reverse, from the trailing '.' back toward the start of the line.
        var chain = CallChainParser.ExtractCallChain(line, line.Tokens.Reverse(), true);
        Assert.Equal("obj.items[2]", chain.GetText());
        Assert.Equal(new SourceRange(new SourceCoordinates(0, 4), new SourceCoordinates(0, 16)), chain.GetRange());

        var nested = new LineTokens("f(g(x))->");
        // With a nested call inside, GetText() is expected to give null.
        Assert.Null(CallChainParser.ExtractCallChain(nested, nested.Tokens.Reverse(), true).GetText());
        // GetText(false) still returns the chain's text.
        Assert.Equal("f(g(x))", CallChainParser.ExtractCallChain(nested, nested.Tokens.Reverse(), true).GetText(false));
    }
    [Fact]
    public void AnEditMovesThePositionsBehindItAndRangesAreSortedAroundIt()
    {
        // (2,4)..(2,8) replaced by text with one line break that ends at (3,1).
        var change = new ChangeInfo { EndOffset = new SourceCoordinates(2, 4), StartOffset = new SourceCoordinates(2, 8), After = new SourceCoordinates(3, 1) };
        // (1,7) lies on a line before the edit and does not move.
        Assert.Equal(new SourceCoordinates(1, 7), SourceRangeHelpers.MapCoordinates(new SourceCoordinates(1, 7), change));
        // (2,10) is 2 columns past the replaced end (2,8), so it lands 2 columns past (3,1), at
        // (3,3).
        Assert.Equal(new SourceCoordinates(3, 3), SourceRangeHelpers.MapCoordinates(new SourceCoordinates(2, 10), change));
        // (4,6) is on a later line; the edit adds one line break, so only its line grows by 1.
        Assert.Equal(new SourceCoordinates(5, 6), SourceRangeHelpers.MapCoordinates(new SourceCoordinates(4, 6), change));

        // A range ending exactly where the edit begins is classified After, one starting exactly
        // where it ends Before, and one crossing its start Overlapping.
        Assert.Equal(SourceRangeHelpers.RangeRelation.After, SourceRangeHelpers.Classify(new SourceRange(new SourceCoordinates(0, 0), new SourceCoordinates(2, 4)), change));
        Assert.Equal(SourceRangeHelpers.RangeRelation.Before, SourceRangeHelpers.Classify(new SourceRange(new SourceCoordinates(2, 8), new SourceCoordinates(4, 0)), change));
        Assert.Equal(SourceRangeHelpers.RangeRelation.Overlapping, SourceRangeHelpers.Classify(new SourceRange(new SourceCoordinates(2, 0), new SourceCoordinates(2, 6)), change));
    }

    [Fact]
    public void CodeJumpsReferencesLabelCountsEachDirectionAndLeavesOutZero()
    {
        var plane = new ReferencesPlane();
        // The two counts are worded separately, each singular or plural, and true adds the 'Found'
        // opening.
        Assert.Equal("Found 1 reference and 3 references", plane.BuildText(SymbolKind.Function, 1, 3, true));
        // A zero count is left out of the text entirely.
        Assert.Equal("2 references", plane.BuildText(SymbolKind.Function, 0, 2, false));
        // With both counts zero the text says no references.
        Assert.Equal("Found no references", plane.BuildText(SymbolKind.Function, 0, 0, true));
    }

    [Fact]
    public void CodeJumpsCallsPlaneMovesDefinitionsToTheOtherSide()
    {
        var plane = new ReferenceKindPlane(ReferenceKind.Calls);
        var call = new ReferenceSearch.Result { Location = new CppSession.SymbolInfo { Name = "a.c", Flags = (AccessFlagSet)AssignmentKind.j } };
        var definition = new ReferenceSearch.Result { Location = new CppSession.SymbolInfo { Name = "b.c", Flags = (AccessFlagSet)AssignmentKind.h } };
        ReferenceSearch.Result[] parents, children;
        // The two results differ only in the flags of their locations, and the assertions expect
        // them on opposite sides.
        plane.SplitResults(SymbolKind.Function, new[] { call, definition }, null, out parents, out children);
        Assert.Equal(new[] { "a.c" }, parents.Select(r => r.Location.Name).ToArray());
        Assert.Equal(new[] { "b.c" }, children.Select(r => r.Location.Name).ToArray());
        // For calls, the parents are worded as outgoing calls and the children as incoming ones.
        Assert.Equal("Found 1 outgoing call and 1 incoming call", plane.BuildText(SymbolKind.Function, parents.Length, children.Length, true));
    }

    [Fact]
    public void CodeJumpsImplementationsPlaneFallsBackToOverridesForVirtualMethods()
    {
        var implementations = new ReferenceKindPlane(ReferenceKind.Implementations);
        var overrides = new ReferenceKindPlane(ReferenceKind.Overrides);
        // The implementations plane cannot show a virtual method, but the overrides plane can and
        // counts as the same kind as implementations.
        Assert.False(implementations.CanNavigate(SymbolKind.VirtualMethod));
        Assert.True(overrides.CanNavigate(SymbolKind.VirtualMethod) && overrides.IsSameKind(implementations));
        // IsSameKind is not symmetric: implementations does not count as the same kind as
        // overrides.
        Assert.False(implementations.IsSameKind(overrides));
        Assert.Equal("assigned pointers", implementations.GetKind(SymbolKind.p));
    }

    [Fact]
    public void CodeJumpsServiceSwitchesToAPlaneOfTheSameKindThatCanShowTheSymbol()
    {
        // CodeJumps holds the available planes and a default one.
        var jumps = new PathUtilities2().CodeJumps;
        var implementations = new ReferenceKindPlane(ReferenceKind.Implementations);
        // Asking for implementations of a virtual method resolves to a plane from the service's
        // own list that can show it.
        var resolved = jumps.ResolvePlane(SymbolKind.VirtualMethod, implementations);
        Assert.Contains(resolved, jumps.Planes);
        Assert.True(resolved.CanNavigate(SymbolKind.VirtualMethod) && resolved.IsSameKind(implementations));
        // A plane of another kind, or none at all, falls back to the default plane.
        Assert.Same(jumps.DefaultPlane, jumps.ResolvePlane(SymbolKind.Function, new QuickInfoPlane()));
        Assert.Same(jumps.DefaultPlane, jumps.ResolvePlane(SymbolKind.Function, null));
    }

    [Fact]
    public void ReferenceSearchProgressNamesThePhaseAndTheProjectBeingSearched()
    {
        // The prefix is prepended to the text, and only the file name of src/main.cpp is shown.
        var building = new ReferenceSearch.ProgressInfo(new CppSession.TranslationUnitResult.ProgressInfo { Phase = CppEngine.SymbolSearchPhase.sspBuildingFiles, File = "src/main.cpp", Done = 1, Total = 4 }, "(Lib) ");
        Assert.Equal("(Lib) Building main.cpp ...", building.Text);
        // Done 1 of Total 4 gives 0.25.
        Assert.Equal(0.25, building.Fraction);
        Assert.False(building.IsDone);

        // A finished count and a table update without a file name give no fraction and the plain phase text.
        var table = new ReferenceSearch.ProgressInfo(new CppSession.TranslationUnitResult.ProgressInfo { Phase = CppEngine.SymbolSearchPhase.sspUpdatingGFT, Done = 3, Total = 3 }, "");
        Assert.Equal("Updating global file table", table.Text);
        // -1 stands for no fraction.
        Assert.Equal(-1, table.Fraction);
    }
    /// <summary>
    /// Serves as both the parse tracker and the parsed file set given to TranslationUnitResult; its
    /// only data is one byte array per file index.
    /// </summary>
    class RelationParse : IParseTracker, IParsedFileSet
    {
        public byte[][] Data;
        public bool c_2(int timeoutMs) => true;
        /// <summary>
        /// Progress reports nothing: the default phase, no file or message and zero counts.
        /// </summary>
        public void d_2(out CppEngine.SymbolSearchPhase phase, out string file, out string message, out int done, out int total) { phase = default; file = message = null; done = total = 0; }
        public void b_2(out ParseMetadata metadata) { metadata = default; }
        public void a_2() { }
        public bool IncludesMainFile => false;
        /// <summary>
        /// Each file index is answered with a RelationData over the matching byte array.
        /// </summary>
        public IFileParseResult GetFileResult(int index) => new RelationData { Data = Data[index] };
        public void GetIncludeIds(int inputFiles, out int[] includeIds, out bool mainFile) { includeIds = null; mainFile = false; }
    }

    /// <summary>
    /// Exposes one byte array as a file result; its e_2 copies the first size bytes into the
    /// caller's buffer and returns size.
    /// </summary>
    class RelationData : IFileParseResult
    {
        public byte[] Data;
        public int b_2 => 0;
        public int c_2 => Data.Length;
        public void a_2(int index, out string name, out int line, out string alternateName, out AccessFlagSet flags, out uint kind) => throw new NotSupportedException();
        public int e_2(byte[] buffer, int size) { Array.Copy(Data, buffer, size); return size; }
    }

    [Fact]
    public void ReferenceSearchGivesEachRelationPartItsOwnRecords()
    {
        // Creates the search without running any constructor, so every field stays at its default
        // until set by reflection below.
        var search = (ReferenceSearch)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(ReferenceSearch));
        var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        // SymbolSearchGroup is a nonpublic nested type, reachable only through reflection.
        var groupType = typeof(ReferenceSearch).GetNestedType("SymbolSearchGroup", System.Reflection.BindingFlags.NonPublic);
        // Two parts, each built from the request of a query with no relations.
        var parts = Array.CreateInstance(groupType, 2);
        for (int i = 0; i < 2; i++)
            parts.SetValue(Activator.CreateInstance(groupType, new ReferenceSearch.Query { Relations = new CppSession.SearchRequest[0] }.ToRequest()), i);
        // Part 0 found relation (kind 1, to 2, from 3), part 1 found relation (kind 4, to 5, from 6).
        var parse = new RelationParse { Data = new[] { new byte[] { 1, 0, 0, 0, 2, 0, 0, 0, 3, 0, 0, 0 }, new byte[] { 4, 0, 0, 0, 5, 0, 0, 0, 6, 0, 0, 0 } } };
        // The private field names must match ReferenceSearch exactly: GetField returns null for a
        // renamed field, and SetValue on that null then throws.
        typeof(ReferenceSearch).GetField("m_Parts", flags).SetValue(search, parts);
        typeof(ReferenceSearch).GetField("m_Lock", flags).SetValue(search, new object());
        typeof(ReferenceSearch).GetField("m_FallbackProjects", flags).SetValue(search, new List<string>());
        // The index reads its results from parse through both interfaces it implements.
        typeof(ReferenceSearch).GetField("m_Index", flags).SetValue(search, new CppSession.TranslationUnitResult(null, parse, parse, 0));

        // A single call with 0 is expected to finish the search.
        Assert.True(search.Advance(0).IsDone);
        // Each part's records come from its own byte array only: part 0 holds 3>2 of kind 1 and
        // part 1 holds 6>5 of kind 4, with nothing mixed between them.
        Assert.Equal(new[] { "3>2:1" }, search.Requests[0].Keys.Select(r => r.From + ">" + r.To + ":" + (int)r.Kind).ToArray());
        Assert.Equal(new[] { "6>5:4" }, search.Requests[1].Keys.Select(r => r.From + ">" + r.To + ":" + (int)r.Kind).ToArray());
    }
}
