/*
 * Exercises a log source that has no viewer attached. Lines are added in batches and read back
 * through Lines. The source's controller searches them, and its search context turns the matches
 * into highlight blocks whose generation changes with each search.
 */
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
		// TotalLines stays null until Lines has been read once. After that read, the later batch
		// brings the count to 3.
		Assert.Null(source.TotalLines);

		Assert.Equal(new[] { "Building main.c", "main.c:3: error: x undeclared" }, source.Lines);
		source.AddLines(new[] { new SimpleLogLine("Linking app", BrushKind2.None) });
		Assert.Equal(3, source.TotalLines);
		Assert.Equal("Linking app", source.Lines.Last());

		var search = source.Controller;
		// With the third argument false, the upper-case text matches nothing. With it true,
		// "error" matches at offset 10, just past the ten characters of "main.c:3: ".
		search.Search("ERROR", false, false);
		Assert.Equal(-1, search.FoundLine);
		search.Search("ERROR", false, true);
		Assert.Equal(1, search.FoundLine);
		Assert.True(search.GetSearchMatchesForLine(1, out var matches));
		Assert.Equal(new[] { 10 }, matches.Select(m => m.StartOffset));
		Assert.False(search.GetSearchMatchesForLine(0, out _));

		// The same text again moves on from the found line and wraps around to the top.
		search.Search("main.c", false, false);
		Assert.Equal(1, search.FoundLine);
		search.Search("main.c", false, false);
		Assert.Equal(0, search.FoundLine);
		search.Search("main.c", true, false);
		Assert.Equal(1, search.FoundLine);
		search.Search(null, false, false);
		Assert.Equal(-1, search.FoundLine);

		var entry = source.GetLogLine(1);
		Assert.Equal("main.c:3: error: x undeclared", entry.Data.Text);
		Assert.Equal(BrushKind2.Error, entry.Data.Brush);
		// An entry fetched by index reports -1 as its LineNumber while its text and brush are
		// filled in.
		Assert.Equal(-1, entry.LineNumber);
	}

	[Fact]
	public void TheViewerMarksTheLinesOfSearchResultsAndReadsTheRecordBehindEachLine()
	{
		var source = MakeSource();
		source.AddLines(new[] { new SimpleLogLine("cc main.c", BrushKind2.None), new SimpleLogLine("main.c:3: error", BrushKind2.Error), new SimpleLogLine("ld app", BrushKind2.None), new SimpleLogLine("app: error", BrushKind2.Error) });
		Assert.False(source.IsLoaded);
		// Before Lines is read, the source is not loaded and line info holds no text. Reading
		// Lines loads it; an index past the last line still gives no text.
		Assert.Null(source.TryGetLineInfo(1).Data.Text);
		Assert.Equal(4, source.Lines.Count);
		Assert.True(source.IsLoaded);
		Assert.Equal(BrushKind2.Error, source.TryGetLineInfo(1).Data.Brush);
		Assert.Null(source.TryGetLineInfo(4).Data.Text);

		var marks = source.SearchContext.ResultColors;
		Assert.Empty(marks.GetHighlightBlocks());
		int generation = marks.Generation;
		source.SearchContext.Search("error", false, false);
		Assert.NotEqual(generation, marks.Generation);
		// Only the two lines containing "error" (indexes 1 and 3) become blocks, each of the
		// search-result kind.
		Assert.Equal(new[] { 1, 3 }, marks.GetHighlightBlocks().Select(b => b.Start));
		Assert.All(marks.GetHighlightBlocks(), b => Assert.Equal(ThemeColorKey.SearchResult, b.Kind));
	}
}
