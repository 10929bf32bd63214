using ZalmeZa.Editor.Coordinates;
using Xunit;

public class EditorModelTests
{
    [Fact]
    public void PositionMapperCountsLineTextWithoutLineBreaks()
    {
        var mapper = new TextPositionMapper(new TextBuffer("abc\r\ndefg\n"));

        // Lines of 3 and 4 characters: offset 5 is the third character of the second line.
        Assert.Equal(new SourceCoordinates(1, 2), mapper.ToCoordinates(5));
        Assert.Equal(5, mapper.ToOffset(new SourceCoordinates(1, 2)));
        Assert.Equal(new SourceCoordinates(0, 0), mapper.ToCoordinates(0));
        // The total length and lines past the buffer map to nothing.
        Assert.Equal(SourceCoordinates.Invalid, mapper.ToCoordinates(7));
        Assert.Equal(-1, mapper.ToOffset(new SourceCoordinates(3, 0)));
    }

    [Fact]
    public void DocumentRunsReplaceTheirRangeAndNameTheirSource()
    {
        var buffer = new TextBuffer(null);
        EditorEventArgs raised = null;
        var done = new System.Threading.ManualResetEvent(false);
        buffer.ContentChanged.Subscribe((b, e) => { raised = e; done.Set(); }, HandlerOptions.WorkThread);

        var source = new TestSource();
        buffer.SetContent(source, new[]
        {
            DocumentRun.FromText("first\r\nsecond", ContentFormat.PlainText),
            // A column past the line's end stops before its line break.
            new DocumentRun(SourceRange.Make(0, 2, 0, 99), "X", ContentFormat.DefaultEditFlags),
            new DocumentRun(SourceRange.MakeEmpty(new SourceCoordinates(5, 0)), "!", ContentFormat.DefaultEditFlags),
        });

        Assert.Equal(new[] { "fiX", "second!" }, buffer.GetAllContent(false));
        Assert.Equal("fiX\r\nsecond!", buffer.Text);
        Assert.True(done.WaitOne(30000));
        Assert.Same(source, raised.Source);
    }

    class TestSource : InsertInfo
    {
    }
}
