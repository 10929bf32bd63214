/*
 * Checks the completion searcher's filtering and ranking over a list of method names. A search
 * decides which entries stay, which one is selected and whether the match is a unique prefix.
 * GetMatchType ranks single names from exact to scattered. Names with leading underscores stay
 * hidden until as many underscores are typed. SuggestionSession with Complete Word commits a lone
 * prefix match through its callback. MakeSearcher builds the list, and Names maps result indices
 * back to entry text.
 */
using System.Linq;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.Tools;

public class CompletionSearcherTests
{
    static CompletionSearcher MakeSearcher(bool hideUnderscored, params string[] names)
    {
        // The hide-underscored switch is the list's ComputeMinimallyMatchingExpression flag, which
        // the underscore test relies on.
        var list = new CompletionList(names.Select(n => (ILimitBase)new CompletionItemBase(n, GeneralizedSymbolType.Method)).ToArray())
        {
            ComputeMinimallyMatchingExpression = hideUnderscored,
        };
        return new CompletionSearcher(list, null, null);
    }

    static string[] Names(CompletionSearcher searcher, CompletionSearcher.SearchResult result)
    {
        // Result items hold indices into `searcher.Items`, not the entries themselves.
        return result.Items.Select(m => searcher.Items[m.Index].Text).ToArray();
    }

    [Fact]
    public void PrefixMatchIsSelectedAndNonMatchesDropped()
    {
        var searcher = MakeSearcher(false, "sprintf", "printf", "Print", "pr_debug");
        var result = searcher.Search("pri", CompletionSearcher.SearchOptions.Default);

        // "pr_debug" is dropped because it has no "i" to match. The rest keep their list order
        // whatever kind of match they are.
        Assert.Equal(new[] { "sprintf", "printf", "Print" }, Names(searcher, result));
        // "printf" is selected as the case-sensitive prefix match, ahead of the substring
        // "sprintf" and the case-insensitive "Print".
        Assert.Equal("printf", searcher.Items[result.Selected.Index].Text);
        Assert.True(result.IsPrefixMatch);
        // Two entries start with the text (one only ignoring case), so the match is not unique.
        Assert.False(result.IsUnique);
    }

    [Fact]
    public void MatchTypesFromExactToScattered()
    {
        Assert.Equal(CompletionSearcher.MatchType.Best, CompletionSearcher.GetMatchType("printf", "printf", 'p'));
        Assert.Equal(CompletionSearcher.MatchType.CaseInsensitivePrefix, CompletionSearcher.GetMatchType("Printf", "printf", 'p'));
        Assert.Equal(CompletionSearcher.MatchType.CaseSensitiveSubstring, CompletionSearcher.GetMatchType("sprintf", "printf", 'p'));
        // "gv" matches "get_value" by its scattered letters g…v.
        Assert.Equal(CompletionSearcher.MatchType.CaseSensitiveScatter, CompletionSearcher.GetMatchType("get_value", "gv", 'g'));
        // "value" has no "g", so nothing matches.
        Assert.Equal(CompletionSearcher.MatchType.None, CompletionSearcher.GetMatchType("value", "gv", 'g'));
    }

    [Fact]
    public void UnderscoredNamesWaitForAsManyUnderscores()
    {
        var searcher = MakeSearcher(true, "value", "_reserved", "__internal");

        // With nothing typed, both underscored names are hidden.
        Assert.Equal(new[] { "value" }, Names(searcher, searcher.Search("", CompletionSearcher.SearchOptions.Default)));

        // A search that keeps non-matching entries still leaves out names with more leading
        // underscores than typed.
        var keepAll = new CompletionSearcher.SearchOptions(false, false, false, false, uint.MaxValue);
        // One typed underscore lets "_reserved" show but not "__internal". "value" stays only
        // because this search keeps non-matching entries.
        Assert.Equal(new[] { "value", "_reserved" }, Names(searcher, searcher.Search("_r", keepAll)));
        Assert.Contains("__internal", Names(searcher, searcher.Search("__", keepAll)));
    }

    class LineView : EditorView
    {
        public string Line;
        public SourceCoordinates Coordinates { get; set; }

        public string TextInRange(SourceRange range, bool clip)
        {
            int end = System.Math.Min(range.ExclusiveEnd.CharOffset, Line.Length);
            return Line.Substring(range.InclusiveStart.CharOffset, end - range.InclusiveStart.CharOffset);
        }

        public void ReplaceTextInRange(SourceRange range, string text)
        {
            // Unlike the editor's view, this one leaves the caret where it was after a
            // replacement.
            Line = Line.Substring(0, range.InclusiveStart.CharOffset) + text + Line.Substring(System.Math.Min(range.ExclusiveEnd.CharOffset, Line.Length));
        }
    }

    [Fact]
    public void CompleteWordCommitsTheOnlyPrefixMatch()
    {
        var view = new LineView { Line = "x = spr", Coordinates = new SourceCoordinates(0, 7) };
        var session = new SuggestionSession(MakeSearcher(false, "printf", "sprintf", "strlen"));
        string committed = null;
        // Starting at offset 4 with Complete Word on, the session commits through the callback.
        // The callback gets the text, its index and the range to replace.
        bool done = session.Start(view, new SourceCoordinates(0, 4), true, (text, index, range) =>
        {
            committed = text;
            view.ReplaceTextInRange(range, text);
            return true;
        });

        // "sprintf" is the only name starting with "spr", so the commit happens at once.
        Assert.True(done);
        Assert.Equal("sprintf", committed);
        Assert.Equal("x = sprintf", view.Line);

        // Without Complete Word the list is only filtered.
        var listed = new SuggestionSession(MakeSearcher(false, "printf", "sprintf", "strlen"));
        // Without Complete Word, Start returns false and only the filtered list remains.
        Assert.False(listed.Start(new LineView { Line = "x = spr", Coordinates = new SourceCoordinates(0, 7) }, new SourceCoordinates(0, 4), false, (t, i, r) => true));
        Assert.Equal(1, listed.Current.Count);
    }
}
