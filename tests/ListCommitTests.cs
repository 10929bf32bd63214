/*
 * Drives a completion commit against a one-line in-memory editor: a searcher over two entries
 * feeds a CharacterInputEditor, and each key handler either rewrites the line itself or leaves the
 * text for the editor to insert.
 */
using System;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;
using ZalmeZa.Tools;

public class ListCommitTests
{
    class LineView : EditorView
    {
        public string Line;
        public SourceCoordinates Coordinates { get; set; }
        /// <summary>
        /// Reads the range's characters, clipping the end to the line's length.
        /// </summary>
        public string TextInRange(SourceRange range, bool clip) => Line.Substring(range.InclusiveStart.CharOffset, Math.Min(range.ExclusiveEnd.CharOffset, Line.Length) - range.InclusiveStart.CharOffset);
        public void ReplaceTextInRange(SourceRange range, string text)
        {
            // Replaces the characters between the two offsets and moves the caret past the
            // inserted text; replacing 4..8 with "counter" leaves the caret at 11.
            int start = range.InclusiveStart.CharOffset, end = Math.Min(range.ExclusiveEnd.CharOffset, Line.Length);
            Line = Line.Substring(0, start) + text + Line.Substring(end);
            Coordinates = new SourceCoordinates(0, start + text.Length);
        }
    }

    /// <summary>
    /// 006's completion commit (CodeCompletionSource.TryCommit): the list's inserter gets a
    /// CharacterInputEditor holding the entry at the committed index; when the inserter leaves the
    /// edit to the editor, TextToInsert is the text the editor puts in.
    /// </summary>
    [Fact]
    public void TheCommittedListEntryIsInsertedOrHandedBackAsTextToInsert()
    {
        var searcher = new CompletionSearcher(new CompletionList(new ILimitBase[] { new CompletionItemBase("count", GeneralizedSymbolType.Method), new CompletionItemBase("counter", GeneralizedSymbolType.Method) }), null, null);
        // The caret at 8 sits right after "coun", which covers offsets 4 to 8.
        var view = new LineView { Line = "n = coun;", Coordinates = new SourceCoordinates(0, 8) };

        CompletionSession2 commit = new CharacterInputEditor(null, null, searcher, view, view.Coordinates, "coun", 1, true, '\t');
        Assert.True(new TabKeyHandler().HandleKey(commit));
        Assert.Equal("n = counter;", view.Line);
        Assert.Equal("counter", commit.TextToInsert);

        commit = new CharacterInputEditor(null, null, searcher, view, view.Coordinates, "", 0, true, '(');
        // With an empty prefix, index 0 picks the first entry; this handler returns false, so the
        // editor inserts the text.
        Assert.False(new BaseKeyHandler().HandleKey(commit));
        Assert.Equal("count", commit.TextToInsert);
    }
}
