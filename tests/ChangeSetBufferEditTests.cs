/*
 * Checks that ChangeSet turns an old and a new text into buffer edits that rebuild the new text,
 * tells indentation-only edits from text edits, and splits a changed line into typed blocks for
 * its popup. Apply maps each edit's line and character coordinates to offsets in the old text and
 * splices the edits in, as the editor does.
 */
using System.Linq;
using Xunit;

public class ChangeSetBufferEditTests
{
    static string Apply(string oldText, ChangeSet.BufferEdit[] edits)
    {
        var lines = oldText.Split('\n');
        int Offset(ZalmeZa.Editor.Coordinates.SourceCoordinates c) => lines.Take(c.Line).Sum(l => l.Length + 1) + c.CharOffset;
        var text = oldText;
        // Applied from the last to the first, as the editor does against one snapshot.
        foreach (var edit in edits.Reverse())
        {
            // The end is exclusive, so the replaced span is start up to but not including end.
            int start = Offset(edit.Range.InclusiveStart), end = Offset(edit.Range.ExclusiveEnd);
            text = text.Substring(0, start) + edit.Text + text.Substring(end);
        }
        return text;
    }

    [Theory]
    [InlineData("a\nb\nc\nd", "a\nx\ny\nd")]        // lines replaced in the middle
    [InlineData("a\nb\nc", "a\nb\nc\nd\ne")]        // lines added at the end of the text
    [InlineData("a\nb", "x\ny\nz")]                 // the whole text replaced
    [InlineData("int a = 1;\nb", "int a = 22;\nb")] // characters of a line replaced
    public void TheEditsTurnTheOldTextIntoTheNewOne(string oldText, string newText)
    {
        Assert.Equal(newText, Apply(oldText, new ChangeSet(oldText, newText).GetChanges()));
    }

    [Fact]
    public void AChangeOfIndentationOnlyIsAWhitespaceEdit()
    {
        var edits = new ChangeSet("x\n  f();\ny", "x\n    f();\ny").GetChanges();
        // Going from two to four spaces of indentation is a Whitespace edit, while changing 1 to 2
        // is a Text edit.
        Assert.Equal(ModificationKind.Whitespace, Assert.Single(edits).Kind);
        Assert.Equal(ModificationKind.Text, Assert.Single(new ChangeSet("f(1);", "f(2);").GetChanges()).Kind);
    }

    [Fact]
    public void ThePopupLineTypesTheChangedCharactersAndDropsTheCommonIndentation()
    {
        var group = Assert.IsType<ChangeSet.ChangeGroup>(Assert.Single(new ChangeSet("  int a = 1;", "  int a = 22;").Changes));
        // With 2 passed as the indentation, the blocks hold no leading spaces, and only the
        // changed 1 is typed Removed.
        var oldLine = group.ToColoredText(group.GetText(true), true, 2);
        Assert.Equal(new[] { "int a = ", "1", ";" }, oldLine.Blocks.Select(b => b.Text).ToArray());
        Assert.Equal(new[] { ZalmeZa.Tools.DiffTextKind.Normal, ZalmeZa.Tools.DiffTextKind.Removed, ZalmeZa.Tools.DiffTextKind.Normal }, oldLine.Blocks.Select(b => (ZalmeZa.Tools.DiffTextKind)b.Type).ToArray());
        var newLine = group.ToColoredText(group.GetText(false), false, 2);
        // On the new side the changed 22 is the middle block, typed New.
        Assert.Equal("22", newLine.Blocks[1].Text);
        Assert.Equal(ZalmeZa.Tools.DiffTextKind.New, (ZalmeZa.Tools.DiffTextKind)newLine.Blocks[1].Type);
    }
}
