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
}
