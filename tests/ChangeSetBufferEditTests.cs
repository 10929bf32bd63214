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
            int start = Offset(edit.Range.InclusiveStart), end = Offset(edit.Range.ExclusiveEnd);
            text = text.Substring(0, start) + edit.Text + text.Substring(end);
        }
        return text;
    }

    [Theory]
    [InlineData("a\nb\nc\nd", "a\nx\ny\nd")]        // lines replaced in the middle
    [InlineData("a\nb\nc", "a\nb\nc\nd\ne")]        // lines added at the end of the text
    [InlineData("a\nb\nc\nd", "a\nb")]              // lines removed at the end of the text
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
        Assert.Equal(ModificationKind.Whitespace, Assert.Single(edits).Kind);
        Assert.Equal(ModificationKind.Text, Assert.Single(new ChangeSet("f(1);", "f(2);").GetChanges()).Kind);
    }
}
