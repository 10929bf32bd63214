using System.Linq;
using Xunit;
using ZalmeZa.Editor.Coordinates;

public class DocumentRendererTests
{
	[Fact]
	public void ADocumentOverATextBufferShowsItsLinesSplitIntoWords()
	{
		var document = new DocumentRenderer(null, new TextBuffer("run --port 2331\n\tgo"), false, null, null);

		Assert.Equal(2, document.Lines.Count);
		var first = document.GetLine(0);
		Assert.Equal(new[] { "run", " ", "-", "-", "port", " ", "2331" }, first.GetElements().Select(e => ((LineModel.ColumnNode)e).Text).ToArray());

		// Offset 7 of the first line is inside "port", which takes offsets 6 to 9.
		var position = document.TranslateCoordinatesToLanguageCoordinates(new SourceCoordinates(0, 7));
		Assert.Same(first, position.Line);
		Assert.Equal("port", ((LineModel.ColumnNode)position.Element).Text);
		Assert.Null(document.TranslateCoordinatesToLanguageCoordinates(new SourceCoordinates(5, 0)).Line);
	}
}
