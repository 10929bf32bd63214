using System.Linq;
using Xunit;

public class LogDocumentTests
{
	static SimpleLogSource MakeSource() => new SimpleLogSource(new DocumentHost(null, null, "log"), null);

	[Fact]
	public void LinesAddedBeforeTheViewerAreShownOnceAndFoundBySearch()
	{
		var source = MakeSource();
		source.AddLines(new[] { new SimpleLogLine("Building main.c", BrushKind2.None), new SimpleLogLine("main.c:3: error: x undeclared", BrushKind2.Error) });
		Assert.Null(source.TotalLines);

		Assert.Equal(new[] { "Building main.c", "main.c:3: error: x undeclared" }, source.Lines);
		source.AddLines(new[] { new SimpleLogLine("Linking app", BrushKind2.None) });
		Assert.Equal(3, source.TotalLines);
		Assert.Equal("Linking app", source.Lines.Last());

		Assert.Equal(1, source.FindLine(new SearchQuery("ERROR", true, false), 0));
		Assert.Equal(-1, source.FindLine(new SearchQuery("ERROR", false, false), 0));
		// From the last line on, a forward search wraps around to the first match.
		Assert.Equal(0, source.FindLine(new SearchQuery("main.c", false, false), 2));
		Assert.Equal(1, source.FindLine(new SearchQuery("main.c", false, true), 2));

		var entry = source.GetLogLine(1);
		Assert.Equal("main.c:3: error: x undeclared", entry.Data.Text);
		Assert.Equal(BrushKind2.Error, entry.Data.Brush);
		Assert.Equal(-1, entry.Offset);
	}
}
