/*
 * Checks how completion entries are committed into one line of text. A plain entry replaces the
 * word before the caret. A self-committing snippet is handed the word's range instead. An include
 * entry adds its closing delimiter, or a slash for a folder. An engine completion gets brackets
 * according to its clang cursor kind. LineView stands in for the editor: each test reads its line
 * and caret after the commit. One test also checks which files and folders
 * IncludePathCompletion.CollectItems offers.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Xunit;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;

public class CompletionCommitTests
{
    // One line of text with a caret, as the editor hands it to a completion commit.
    class LineView : EditorView
    {
        /// <summary>
        /// The whole text of the view; coordinates used here are always on row 0.
        /// </summary>
        public string Line;
        public SourceCoordinates Coordinates { get; set; }

        public string TextInRange(SourceRange range, bool clip)
        {
            // The end is clipped to the line, e.g. a range 8..20 on a 12-char line returns the 4
            // chars from offset 8.
            int end = Math.Min(range.ExclusiveEnd.CharOffset, Line.Length);
            return Line.Substring(range.InclusiveStart.CharOffset, end - range.InclusiveStart.CharOffset);
        }

        public void ReplaceTextInRange(SourceRange range, string text)
        {
            int start = range.InclusiveStart.CharOffset, end = Math.Min(range.ExclusiveEnd.CharOffset, Line.Length);
            // Replacing "coun" (4..8) in "n = coun + 1;" with "counter" moves a caret at 8 to
            // max(8 - 8, 0) + 4 + 7 = 11.
            Line = Line.Substring(0, start) + text + Line.Substring(end);
            // As in the editor, a caret inside the replaced text ends up after the new text.
            if (Coordinates.CharOffset >= start)
                Coordinates = new SourceCoordinates(0, Math.Max(Coordinates.CharOffset - end, 0) + start + text.Length);
        }
    }

    /// <summary>
    /// Runs the include committer on one line. `useQuotes` goes to its constructor, and the commit
    /// must report that it handled the key. The returned line shows what was inserted.
    /// </summary>
    static string Commit(string line, int caret, IncludePathCompletion.IncludeItem item, char commitChar, bool useQuotes)
    {
        var view = new LineView { Line = line, Coordinates = new SourceCoordinates(0, caret) };
        Assert.True(new IncludePathCompletion(null, useQuotes).HandleKey(new CompletionSession2(view, item, commitChar)));
        return view.Line;
    }

    [Fact]
    public void TabCommitReplacesTheWordAtTheCaret()
    {
        var view = new LineView { Line = "n = coun + 1;", Coordinates = new SourceCoordinates(0, 8) };
        var session = new CompletionSession2(view, new CompletionItemBase("counter", SpecialCategoryIcon.None), '\t');
        // The tab handler replaces "coun", the word ending at the caret, with the entry's text.
        Assert.True(new TabKeyHandler().HandleKey(session));
        Assert.Equal("n = counter + 1;", view.Line);
        Assert.Equal(11, view.Coordinates.CharOffset);
        // The session records that the commit came from Tab and which string was put in.
        Assert.True(session.CommitByTab);
        Assert.Equal("counter", session.LastCommitStringUsed);
    }

    // A snippet entry: it commits itself and notes what the commit handed it.
    class SelfCommittingItem : CompletionItemBase, ISuggestionCommit
    {
        /// <summary>
        /// Range and Trigger record what Commit received, so the test can check them after the
        /// handler runs.
        /// </summary>
        public SourceRange Range;
        public char Trigger;

        public SelfCommittingItem() : base("for", SpecialCategoryIcon.Snippet) { }

        public void Commit(CompletionSession2 session, SourceRange range)
        {
            Range = range;
            Trigger = session.InitialTriggerCharacter;
        }
    }

    [Fact]
    public void ASelfCommittingEntryGetsTheWordItCompletesInsteadOfItsText()
    {
        var view = new LineView { Line = "  fo;", Coordinates = new SourceCoordinates(0, 4) };
        var item = new SelfCommittingItem();
        // Two entries with the snippet at index 1. The word starts at offset 2 and "fo" has been
        // typed. The session is created with Tab as its trigger character.
        var session = new CompletionSession2(new ILimitBase[] { new CompletionItemBase("foo", SpecialCategoryIcon.None), item }, view, new SourceCoordinates(0, 2), "fo", 1, true, '\t');
        Assert.True(new TabKeyHandler().HandleKey(session));
        // The line is untouched because the snippet's Commit only records its arguments. Its range
        // 2..4 covers the typed "fo".
        Assert.Equal("  fo;", view.Line);
        Assert.Equal(2, item.Range.InclusiveStart.CharOffset);
        Assert.Equal(4, item.Range.ExclusiveEnd.CharOffset);
        Assert.Equal('\t', item.Trigger);
        // Nothing selected: nothing to commit.
        Assert.False(new TabKeyHandler().HandleKey(new CompletionSession2(new ILimitBase[] { item }, view, default(SourceCoordinates), "fo", 0, false, '\t')));
    }

    [Fact]
    public void CommittingAnIncludeReplacesTheTypedNameAndClosesIt()
    {
        var file = new IncludePathCompletion.IncludeItem("/inc/stdio.h", "stdio.h", false, false);
        // The third constructor argument marks a folder, as the IsDirectory check in the listing
        // test confirms.
        var dir = new IncludePathCompletion.IncludeItem("/inc/sys", "sys", true, false);
        // The typed "st" after `<` is replaced and `>` is appended. The next line does the same
        // with quotes, committed by Enter.
        Assert.Equal("#include <stdio.h>", Commit("#include <st", 12, file, '\t', false));
        Assert.Equal("#include \"stdio.h\"", Commit("#include \"std", 13, file, '\r', true));
        // A folder gets a slash so the completion can go on inside it; an existing closer stays single.
        Assert.Equal("#include <sys/", Commit("#include <sy", 12, dir, '\t', false));
        Assert.Equal("#include <stdio.h>", Commit("#include <s>", 11, file, '\t', false));
    }

    [Fact]
    public void IncludeItemsListHeadersAndFoldersButNotSources()
    {
        // A relative folder: a path starting with '/' counts as one on the remote machine.
        var root = "inc" + Guid.NewGuid().ToString("N");
        // The fallback folder's headers are offered alongside those of the main search directory.
        var fallback = Path.Combine(root, "fallback");
        Directory.CreateDirectory(Path.Combine(root, "main", "net"));
        Directory.CreateDirectory(fallback);
        File.WriteAllText(Path.Combine(root, "main", "a.h"), "");
        File.WriteAllText(Path.Combine(root, "main", "a.cpp"), "");
        File.WriteAllText(Path.Combine(root, "main", "notes.txt"), "");
        File.WriteAllText(Path.Combine(fallback, "B.h"), "");
        File.WriteAllText(Path.Combine(fallback, "a.h"), "");
        try
        {
            var items = IncludePathCompletion.CollectItems(null, new[] { Path.Combine(root, "main") }, null, new PathUtilities2(), fallback);
            // Sources and text files are left out. The fallback's "a.h" appears once because the
            // main folder already has it.
            Assert.Equal(new[] { "a.h", "B.h", "net" }, items.Select(i => i.Text).ToArray());
            // Only "B.h", which exists only in the fallback folder, is shown dimmed.
            Assert.Equal(new[] { false, true, false }, items.Select(i => (i.Flags & CompletionItemFlags.Dimmed) != 0).ToArray());
            Assert.True(items.Single(i => i.Text == "net").IsDirectory);
        }
        finally
        {
            // The tree is relative, so it is created and removed under the current directory.
            Directory.Delete(root, true);
        }
    }

    // The C/C++ list's committer over one engine completion of the given kind (clang's cursor kind).
    static string CommitEngineItem(string line, int caret, string name, int kind, out int newCaret, ILimitBase replacement = null)
    {
        // Both objects are made without running a constructor. Only the fields the commit path
        // reads are set: Host here, CodeSense below.
        var codeSense = (ProjectCodeSense)FormatterServices.GetUninitializedObject(typeof(ProjectCodeSense));
        typeof(ProjectCodeSense).GetField("Host").SetValue(codeSense, new PathUtilities2());
        var file = (EditorContext)FormatterServices.GetUninitializedObject(typeof(EditorContext));
        typeof(EditorContext).GetField("CodeSense").SetValue(file, codeSense);
        // The engine record is three Int32 values: the cursor kind, zero, and the name's length.
        // The name's UTF-8 bytes are passed next to it.
        var record = BitConverter.GetBytes(kind).Concat(BitConverter.GetBytes(0)).Concat(BitConverter.GetBytes(name.Length)).ToArray();
        var list = new CompletionResultSet(new CompletionSession(1, record, Encoding.UTF8.GetBytes(name), default(CompletionContextInfo), default(CompletionMetadata), default(FileHandle)), null, -1, -1);
        var view = new LineView { Line = line, Coordinates = new SourceCoordinates(0, caret) };
        var handler = new CompletionCommitHandler(file, list, CompletionCommitHandler.EditGesture.None, DateTime.Now, false, view.Coordinates);
        // When a replacement entry is given, it is committed instead of the engine's own entry,
        // with the same handler.
        Assert.True(handler.HandleKey(new CompletionSession2(view, replacement ?? list.Items[0], '\t')));
        newCaret = view.Coordinates.CharOffset;
        return view.Line;
    }

    [Fact]
    public void AFunctionIsCommittedWithItsBracketAndAClassTemplateWithBoth()
    {
        // Default settings: '(' after functions and methods, "<>" after class templates.
        Assert.Equal("  x = getValue(", CommitEngineItem("  x = ge", 8, "getValue", 8, out int caret));
        // The caret lands after the inserted `(`, at offset 15 of "  x = getValue(".
        Assert.Equal(15, caret);
        // Kind 21 is a C++ method, which also gets `(`.
        Assert.Equal("  v.push_back(", CommitEngineItem("  v.pu", 6, "push_back", 21, out caret));
        Assert.Equal("  std::vector<>", CommitEngineItem("  std::vec", 10, "vector", 31, out caret));
        // Kind 31, a class template, gets `<>`. The caret at 14 sits between the two brackets.
        Assert.Equal(14, caret);
        // A bracket already there, also after a space, is stepped over, not doubled.
        Assert.Equal("  x = getValue (1);", CommitEngineItem("  x = ge (1);", 8, "getValue", 8, out caret));
        // "getValue" fills offsets 6..14. The existing `(` at 15 is stepped over, putting the
        // caret at 16.
        Assert.Equal(16, caret);
        // A variable gets none.
        Assert.Equal("  x = count", CommitEngineItem("  x = co", 8, "count", 9, out caret));
        // The `defined(` that a condition of #if is offered goes in without its '(', which is then typed.
        Assert.Equal("#if defined(", CommitEngineItem("#if de", 6, "x", 9, out caret, new CompletionItemBase("defined(", SpecialCategoryIcon.Bulb) { InsertionText = "defined" }));
    }
}
