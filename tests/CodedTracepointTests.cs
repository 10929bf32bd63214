/*
 * Checks how a GIGATRACEPOINT call is taken apart, how its format string is rewritten when
 * arguments go, and which scanned lines get tags. The parser works on raw line strings plus a
 * starting line number, while the scanner works on lines that Lexer2 has tokenized.
 */
using System.Linq;
using CppProjectEngine.BackgroundScanner;
using Xunit;

/// <summary>
/// Coded tracepoints: GIGATRACEPOINT(...) calls in the sources, parsed for editing and found by the
/// background tag scanner.
/// </summary>
public class CodedTracepointTests
{
    [Fact]
    public void CreateSplitsNamedTracepointIntoItsParts()
    {
        var tp = Tracepoint.Create(new[] { "    GIGATRACEPOINT(\"tick\", n > 1,", "        \"n=%d at %p\", n, &counter);  " }, 10, null);

        Assert.Equal("\"tick\"", tp.Name.Text);
        // Spaces are stripped from the condition ("n > 1" becomes "n>1"), while the name keeps its
        // quotes and the format text loses them.
        Assert.Equal("n>1", tp.ConditionText);
        Assert.Equal("n=%d at %p", tp.FormatText);
        Assert.Equal(new[] { "n", "&counter" }, tp.ArgumentTexts);
        // The close bracket is on the second line, 10 + 1.
        Assert.Equal(11, tp.CloseBracket.Range.InclusiveStart.Line);
        // A line without a tracepoint call gives null instead of a tracepoint.
        Assert.Null(Tracepoint.Create(new[] { "printf(\"x\");" }, 0, null));
    }

    [Fact]
    public void RemoveArgumentDropsItsPlaceholderAndStarWidth()
    {
        var tp = Tracepoint.Create(new[] { "GIGATRACEPOINT(\"t\", 1, \"a=%d b=%*d%%\", a, w, b);" }, 0, null);

        // Removing b (argument 2) also removes w, the '*' width that its "%*d" consumes.
        var edits = tp.RemoveArguments(new[] { 2 });

        // Removing " b=%*d" from "a=%d b=%*d%%" leaves "a=%d%%", and the literal %% is kept.
        Assert.Equal("\"a=%d%%\"", edits[0].Text);
        // One edit rewrites the format string and two empty-text edits delete w and b.
        Assert.Equal(3, edits.Length);
        Assert.All(edits.Skip(1), e => Assert.Equal("", e.Text));
    }

    [Fact]
    public void ScannerTagsTracepointLinesWithNameAndState()
    {
        var lexer = new Lexer2(null, null, false);
        // Offset carries each line's index, which the scanner reports back as ZeroBasedLineNumber.
        var lines = new[] { "int x;", "GIGATRACEPOINT(\"hit\", x > 2, \"x=%d\", x);", "QGIGATRACEPOINT(x, \"\");" }.Select((text, i) =>
        {
            // Each line is tokenized on its own, starting from the Whitespace state.
            var state = Lexer2.TokenType.Whitespace;
            return new LexerExtensions.LineTokens(new LexerExtensions.LineText(text) { Offset = i }, lexer.Tokenize(text, ref state, 0));
        }).ToArray();

        var tags = new TracepointTagScanner().ScanTags(lines);

        Assert.Equal(new[] { 1, 2 }, tags.Select(t => t.ZeroBasedLineNumber));
        Assert.Equal("hit", tags[0].ExplicitName);
        Assert.Equal("x>2", tags[0].PrimaryState);
        // The QGIGATRACEPOINT form has no name, and its first argument becomes the primary state.
        Assert.Null(tags[1].ExplicitName);
        Assert.Equal("x", tags[1].PrimaryState);
    }
}
