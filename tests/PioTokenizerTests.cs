using System.Linq;
using Xunit;

public class PioTokenizerTests
{
    static string[] Colour(ITokenizer tokenizer, string line, ref int state)
    {
        return tokenizer.TokenizeLine(null, line, ref state, null).Select(t => t.Color + ":" + line.Substring(t.StartIndex, t.EndIndex - t.StartIndex + 1)).ToArray();
    }

    /// <summary>
    /// The RP2040 PIO assembly editor's colouring (016's PioTokenizer, as PioLanguageService hands
    /// it out): the instruction as keyword and its operands, a jmp's target as a label, labels,
    /// directives, ';' comments, and a "% c-sdk {" block carried over lines until "%}".
    /// </summary>
    [Fact]
    public void InstructionsLabelsDirectivesAndTheCBlockAreColouredAsPioAssembly()
    {
        var tokenizer = new PioLanguageService().GetTokenizer();
        int state = 0;
        Assert.Equal(new[] { "4:.wrap_target" }, Colour(tokenizer, ".wrap_target", ref state));
        Assert.Equal(new[] { "5:loop:" }, Colour(tokenizer, "loop:", ref state));
        Assert.Equal(new[] { "2:set", "1:pins", "1:,", "1:1", "3:; drive" }, Colour(tokenizer, "    set pins, 1 ; drive", ref state));
        Assert.Equal(new[] { "2:jmp", "1:x", "1:--", "5:loop" }, Colour(tokenizer, "    jmp x-- loop", ref state));
        Assert.Equal(0, state);

        Assert.Equal(new[] { "2:% c-sdk" }, Colour(tokenizer, "% c-sdk {", ref state));
        Colour(tokenizer, "static inline void init() {}", ref state);
        Assert.NotEqual(0, state);
        Assert.Equal(new[] { "2:%}" }, Colour(tokenizer, "%}", ref state));
        Assert.Equal(0, state);
    }
}
