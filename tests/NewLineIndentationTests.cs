using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Xunit;
using ZalmeZa.Editor.Coordinates;

public class NewLineIndentationTests
{
    // The lines of an open file, as the editor hands them to the code sense.
    class Lines : EditorSession, TextDocument2, ITextSource
    {
        public string[] Text;
        public int Version => 1;
        public int LineCount => Text.Length;
        public int GetLineLength(int line) => Text[line].Length;
        public string TextInRange(SourceRange range, bool clip) => Text[range.InclusiveStart.Line].Substring(range.InclusiveStart.CharOffset);
    }

    // The same lines as the editor hands them to its comment commands, edited in place.
    class EditableLines : Lines, CppProjectEngine.Interfaces.ISourceFileEditorWithSnippets
    {
        public SourceCoordinates Coordinates { get; set; }
        public void ReplaceTextInRange(SourceRange range, string text) => Text[range.InclusiveStart.Line] = Text[range.InclusiveStart.Line].Substring(0, range.InclusiveStart.CharOffset) + text + Text[range.InclusiveStart.Line].Substring(range.ExclusiveEnd.CharOffset);
        public TokenSpan GetTokenInfo(SourceCoordinates position) => default(TokenSpan);
        public int GetPositionOf(SourceCoordinates position) => 0;
        public SourceCoordinates GetCoordinates(int offset) => default(SourceCoordinates);
        public void InsertCodeSnippet(string snippet, SourceRange sourceRange) { }
    }

    /// <summary>
    /// The new-line indentation of a C/C++ editor (004's EditorContext, used by 016's
    /// CppEditorAdapter): the previous non-empty line's, one level deeper after "{", and between
    /// "{" and "}" the brace keeps it while the line opened above it goes one level deeper.
    /// </summary>
    [Fact]
    public void ANewLineFollowsTheBlockItIsIn()
    {
        var codeSense = (ProjectCodeSense)FormatterServices.GetUninitializedObject(typeof(ProjectCodeSense));
        typeof(ProjectCodeSense).GetField("Host").SetValue(codeSense, new PathUtilities2());
        var file = (EditorContext)FormatterServices.GetUninitializedObject(typeof(EditorContext));
        typeof(EditorContext).GetField("CodeSense").SetValue(file, codeSense);
        file.Indentation = new IndentOptions(4, false);

        var editor = new Lines { Text = new[] { "void f()", "{", "    if (x) {", "", "    }", "}" } };
        Assert.Equal("        ", file.GetNewLineIndentation(editor, 3, out string closingIndent));
        Assert.Null(closingIndent);

        editor.Text = new[] { "    if (x) {", "    }" };
        Assert.Equal("    ", file.GetNewLineIndentation(editor, 1, out closingIndent));
        Assert.Equal("        ", closingIndent);
    }

    /// <summary>
    /// Uncommenting in a C/C++ editor (016's CppEditorAdapter.CommentOrUncommentLines): with the caret at
    /// the start of a line and nothing selected, the caret's line is uncommented; a selection that
    /// ends at column 0 of a later line leaves that line alone.
    /// </summary>
    [Fact]
    public void UncommentingAtTheStartOfALineTakesThatLine()
    {
        var file = (EditorContext)FormatterServices.GetUninitializedObject(typeof(EditorContext));
        var editor = new CppEditorAdapter(null, file);
        var lines = new EditableLines { Text = new[] { "// int a;", "    // int b;" } };

        var caret = new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = 1, iEndLine = 1 };
        Assert.True(editor.CommentOrUncommentLines(lines, ref caret, false));
        Assert.Equal(new[] { "// int a;", "     int b;" }, lines.Text);

        var selection = new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = 0, iEndLine = 1 };
        Assert.True(editor.CommentOrUncommentLines(lines, ref selection, false));
        Assert.Equal(new[] { " int a;", "     int b;" }, lines.Text);
    }
}
