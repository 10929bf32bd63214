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
}
