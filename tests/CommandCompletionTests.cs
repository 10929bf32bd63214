/*
 * Checks that CommandLineSuggestionCommitter swaps the word being completed for a chosen
 * suggestion. It quotes or backslash-escapes spaces depending on the shell, and it keeps any
 * directory typed before the word. The committer captures the text and caret when it is created,
 * and changes the buffer only if the text before the word still matches when it commits.
 */
using System;
using GardaTec.Terminal;
using Xunit;
using ZalmeZa.Editor.Coordinates;

public class CommandCompletionTests
{
    class CommandLine : EditorContext3, ILogicalSelection
    {
        public CommandLine(string text, int caret)
        {
            Text = new TextBuffer(text);
            CaretPosition = new SourceCoordinates(0, caret);
        }

        public IDocumentSnapshot Snapshot => null;
        public ILogicalSelection LogicalSelection => this;
        public IDocumentStorage Storage => null;
        public TextBuffer Text { get; }
        public CompletionBase WordExtentsProvider => null;
        public EditorSelection Selection => null;
        public SourceCoordinates CaretPosition { get; set; }
        public event EventHandler<SelectionEventArgs> CaretMoved { add { } remove { } }
    }

    static CommandLineSuggestionCommitter StartAt(CommandLine line, int chunkIndex, bool escapedSlashes)
    {
        string text = line.Text.Text;
        // ParseCommandLine splits the text into chunks, and chunkIndex picks the word being
        // completed.
        return new CommandLineSuggestionCommitter(text, line.CaretPosition, KeyValueSplitter.ParseCommandLine(text, escapedSlashes)[chunkIndex], line, escapedSlashes);
    }

    [Fact]
    public void ACommittedSuggestionReplacesTheWordOnlyWhileTheLineIsAsItWas()
    {
        // The directory typed before the word stays; a name with spaces is quoted where the shell
        // has no escapes, and backslash-escaped where it has.
        var local = new CommandLine("cd sub/my -x", 9);
        // Caret 9 sits just after "my", so chunk 1 is "sub/my" and its directory part is "sub/".
        var committer = StartAt(local, 1, false);
        Assert.Equal("sub/", committer.SubdirPrefix);
        committer.CommitSuggestion("my dir");
        // Without escapes, the whole path including "sub/" is wrapped in quotes, and the "-x" that
        // follows is left alone.
        Assert.Equal("cd \"sub/my dir\" -x", local.Text.Text);

        var remote = new CommandLine("ls my", 5);
        StartAt(remote, 1, true).CommitSuggestion("my dir");
        Assert.Equal(@"ls my\ dir", remote.Text.Text);

        // The text before the word changed since the completion started: nothing is inserted.
        var edited = new CommandLine("ls fi", 5);
        committer = StartAt(edited, 1, true);
        // The text is changed after the committer was created, so the commit must leave it
        // untouched.
        edited.Text.Text = "cat fi";
        committer.CommitSuggestion("file");
        Assert.Equal("cat fi", edited.Text.Text);
    }
}
