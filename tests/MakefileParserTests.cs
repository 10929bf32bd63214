/*
 * Runs the Makefile language service's parser on text held in memory with a caret position, then
 * reads completion items and diagnostics from the result. Each test gets its own temporary folder:
 * xUnit creates a new class instance per test, so the constructor creates the folder and Dispose
 * deletes it. The first test writes an included file into that folder so the parser can resolve
 * "include common.mk" next to the parsed Makefile path.
 */
using System;
using System.IO;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Parsing;

public class MakefileParserTests : IDisposable
{
    readonly string _Dir = Path.Combine(Path.GetTempPath(), "makefile-" + Guid.NewGuid().ToString("N"));

    public MakefileParserTests() { Directory.CreateDirectory(_Dir); }
    public void Dispose() { Directory.Delete(_Dir, true); }

    /// <summary>
    /// A minimal parse request. The tests set only Input and Reason; every other member returns
    /// null or a default value.
    /// </summary>
    class Request : IParseRequest
    {
        public SourceTree Tree => null;
        public ParseInputData Input { get; set; }
        public void SetProgress(int progress) { }
        public ParseHandler Handler => null;
        public ParseReasonWrapper Reason { get; set; }
        public CommandKind Kind => default(CommandKind);
        public ViewRange VisibleRange => default(ViewRange);
    }

    /// <summary>
    /// The Makefile editor's parse (021's MakefileParser, as MakefileLanguageService hands it out):
    /// after "$(" it offers the variables that the file and the files it includes assign, matching
    /// the typed prefix, each closing the reference; a check folds each rule over its recipe lines.
    /// </summary>
    [Fact]
    public void VariablesOfIncludedFilesAreOfferedAndRulesFoldOverTheirRecipes()
    {
        File.WriteAllText(Path.Combine(_Dir, "common.mk"), "CFLAGS := -O2\nCC = gcc\n");
        string text = "include common.mk\nCPPFLAGS += -DX\nall: main.o\n\t$(CC) -o app main.o\n\techo $(C";
        // Caret (4, 9) sits just after the "C" of "\techo $(C": tab at column 0, "echo" at 1 to 4,
        // space at 5, "$(" at 6 and 7, "C" at 8. The typed prefix is therefore "C".
        var request = new Request { Input = new ParseInputData(Path.Combine(_Dir, "Makefile"), text, new SourceCoordinates(4, 9), default(TokenSpan), false), Reason = ParseReasonWrapper.Check };

        var result = new Dravidor.LanguageServices.MakefileLanguageService(false).Parser.Parse(request, false);

        var items = result.FileInfo.GetResult(null, request.Input.Caret).Properties.GetItems().Cast<CompletionItemBase>();
        // Sorted ordinally because the order of the items is not part of what is checked. CC and
        // CFLAGS come from common.mk, CPPFLAGS from the parsed text itself.
        Assert.Equal(new[] { "CC)", "CFLAGS)", "CPPFLAGS)" }, items.Select(i => i.Text).OrderBy(t => t, StringComparer.Ordinal));
        var fold = Assert.Single(result.Diagnostics);
        Assert.Equal(2, fold.source_range.InclusiveStart.Line);
        Assert.Equal(4, fold.source_range.ExclusiveEnd.Line);
    }

    [Fact]
    public void AVariableNameWithAnUnderscoreIsCompletedByItsTypedPrefix()
    {
        string text = "CC_FLAGS := -O2\nCC = gcc\nall:\n\techo $(CC_F";
        // Caret (3, 12) is at the end of "\techo $(CC_F", so the prefix is "CC_F". Only CC_FLAGS
        // matches it, not CC, which shows the underscore counts as part of the typed name.
        var request = new Request { Input = new ParseInputData(Path.Combine(_Dir, "Makefile"), text, new SourceCoordinates(3, 12), default(TokenSpan), false), Reason = ParseReasonWrapper.Check };

        var result = new Dravidor.LanguageServices.MakefileLanguageService(false).Parser.Parse(request, false);

        var items = result.FileInfo.GetResult(null, request.Input.Caret).Properties.GetItems().Cast<CompletionItemBase>();
        Assert.Equal(new[] { "CC_FLAGS)" }, items.Select(i => i.Text));
    }

    [Fact]
    public void AMakefileThatCannotBeReadIsNotTakenForAnEmptyOne()
    {
        // The folder exists but holds no Makefile. The constructor throws instead of yielding an
        // empty document.
        Assert.Throws<FileNotFoundException>(() => new MakefileDocument(Path.Combine(_Dir, "Makefile")));
    }
}
