/*
 * Checks that a semantic outline source runs its parser once and reuses the result. A counting
 * parser records each call and its input, and returns an outline with edit generation 3, so the
 * test can tell that the outline it gets back is the parser's own.
 */
using Xunit;
using ZalmeZa.Documents;
using ZalmeZa.Parsing.SemanticOutline;

public class SemanticOutlineSourceTests
{
    class CountingParser : SemanticOutlineParser
    {
        public int Calls;
        public OutlineInput LastInput;

        public override IReconstructedSemanticOutline ComputeSemanticOutline(OutlineInput input, ErrorReportingContext errorContext)
        {
            Calls++;
            LastInput = input;
            // The language comes from the input rather than a constant, so the wrapper also shows
            // which language the source passed on.
            return new DocumentWrapper(new ISemanticOutlineNode[0], this, input.LanguageId, null, 3);
        }
    }

    [Fact]
    public void OutlineIsComputedOnceForTheContentsLanguage()
    {
        var parser = new CountingParser();
        var context = new OutlineContext(new DocumentPath(@"C:\src\main.cpp"), null, default(DocumentPath));
        var source = new SemanticOutlineSource(context, parser, new DocumentContent("int main() {}", "cpp"), null, null);

        var outline = source.GetOutline(null);

        Assert.Equal(3, outline.EditGeneration);
        // A second call must return the very same object, and Calls still being 1 shows that the
        // parser was not run again.
        Assert.Same(outline, source.GetOutline(null));
        Assert.Equal(1, parser.Calls);
        Assert.Equal("cpp", parser.LastInput.LanguageId);
        Assert.Same(context, parser.LastInput.Context);
    }
}
