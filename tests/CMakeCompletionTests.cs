using System;
using System.Linq;
using Dravidor.LanguageServices.Interfaces;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Parsing;

public class CMakeCompletionTests
{
    // A CMake file open in the editor: offsets and line/column positions of its text.
    class Document : ParseHandler, ISourceDocument, IPositionProvider
    {
        public string Text;
        public int GetPositionOf(SourceCoordinates position) => Text.Split('\n').Take(position.Line).Sum(l => l.Length + 1) + position.CharOffset;
        public SourceCoordinates GetCoordinates(int offset) => new SourceCoordinates(Text.Substring(0, offset).Count(c => c == '\n'), offset - Text.LastIndexOf('\n', Math.Max(offset - 1, 0)) - 1);
        public TokenSpan GetTokenInfo(SourceCoordinates position) => default(TokenSpan);
        public string TextInRange(SourceRange range, bool clip) => Text.Split('\n')[range.InclusiveStart.Line].Substring(range.InclusiveStart.CharOffset);
    }

    class Request : IParseRequest
    {
        public SourceTree Tree => null;
        public ParseInputData Input { get; set; }
        public void SetProgress(int progress) { }
        public ParseHandler Handler { get; set; }
        public ParseReasonWrapper Reason => ParseReasonWrapper.MemberSelect;
        public CommandKind Kind => default(CommandKind);
        public ViewRange VisibleRange => default(ViewRange);
    }

    /// <summary>
    /// Completion in the CMake editor (016's CMakeParser and CMakeCompletionSource, as
    /// CMakeLanguageService parses): at the "(" of target_link_libraries it offers the targets that
    /// the file's add_executable() and add_library() calls define, and nothing else.
    /// </summary>
    [Fact]
    public void TargetLinkLibrariesOffersTheTargetsTheFileDefines()
    {
        var document = new Document { Text = "add_library(util util.c)\nset(SOURCES main.c)\nadd_executable(app ${SOURCES})\ntarget_link_libraries(app util)" };
        var caret = new SourceCoordinates(3, 22);
        var request = new Request { Input = new ParseInputData("/p/CMakeLists.txt", document.Text, caret, default(TokenSpan), false), Handler = document };

        var result = new CyraTecImpl.CMake.CMakeLanguageService(false).Parser.Parse(request, false);

        var items = result.FileInfo.GetResult(null, caret).Properties.GetItems().Cast<CompletionItemBase>();
        Assert.Equal(new[] { "util", "app" }, items.Select(i => i.Text));
    }

    /// <summary>
    /// At the start of a line away from any "(" the CMake editor offers CMake's commands, read
    /// from CMakeData.xml beside the core.
    /// </summary>
    [Fact]
    public void LineStartOffersTheCommandsOfCMake()
    {
        var document = new Document { Text = "project(demo)\nadd_e" };
        var caret = new SourceCoordinates(1, 5);
        var request = new Request { Input = new ParseInputData("/p/CMakeLists.txt", document.Text, caret, default(TokenSpan), false), Handler = document };

        var result = new CyraTecImpl.CMake.CMakeLanguageService(false).Parser.Parse(request, false);

        var items = result.FileInfo.GetResult(null, caret).Properties.GetItems().Cast<CompletionItemBase>().Select(i => i.Text).ToArray();
        Assert.Contains("add_executable", items);
        Assert.Contains("target_link_libraries", items);
    }
}
