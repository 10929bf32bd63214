/*
 * Checks the editor's parameter-info list built from method overloads, including its empty,
 * default-bracket case. It also checks, line by line, the Makefile tokenizer's token kinds, end
 * positions, colours and completion trigger.
 */
using System.Linq;
using Xunit;

public class LanguageServiceTests
{
    [Fact]
    public void SignatureTipListsTheOverloadsWithTheirParametersAndBrackets()
    {
        // Two overloads of a call written with angle brackets, as the parameter-info tip shows them.
        var overloads = new[]
        {
            new MethodOverload { Name = "memcpy", Description = "Copies memory", ReturnType = "void *", Parameters = new[]
            {
                new MethodOverload.OverloadParameter { Name = "dest", Description = "destination buffer", Display = "void *dest" },
                new MethodOverload.OverloadParameter { Name = "n", Description = "byte count", Display = "size_t n" },
            } },
            new MethodOverload { Name = "memcpy", Description = "No parameter data", ReturnType = "int" },
        };
        var list = new MethodOverloadList(overloads, 1, new DelimiterOptions { OpenBracket = '<', CloseBracket = '>' });

        Assert.Equal(2, list.GetCount());
        // Index 0 is the first overload, so the type shown is its return type, void *.
        Assert.Equal("void *", list.GetType(0));
        Assert.Equal(2, list.GetParameterCount(0));
        // Parameter 1 of overload 0 is its second entry, n, given back as its name, display text
        // and description.
        list.GetParameterInfo(0, 1, out string name, out string display, out string description);
        Assert.Equal(new[] { "n", "size_t n", "byte count" }, new[] { name, display, description });
        // The second overload sets no Parameters, so it counts zero.
        Assert.Equal(0, list.GetParameterCount(1));
        Assert.Equal("<", list.OpenBracket);
        Assert.Equal(">", list.CloseBracket);
    }

    [Fact]
    public void SignatureTipWithoutOverloadsOrBracketsFallsBackToEmptyAndDefaultBrackets()
    {
        // A null overload array counts as empty, and default options give round brackets.
        var list = new MethodOverloadList(null, 0, default(DelimiterOptions));

        Assert.Equal(0, list.GetCount());
        Assert.Equal("(", list.OpenBracket);
        Assert.Equal(")", list.CloseBracket);
    }

    [Fact]
    public void MakefileLinesAreColouredByKindAndAVariableReferenceAsksForCompletion()
    {
        var tokenizer = new MakefileTokenizer();
        // state is passed by ref to every call, so whatever the tokenizer leaves in it carries
        // over to the next line.
        int state = 0;

        var comment = tokenizer.TokenizeLine(null, "# build rules", ref state, null).ToArray();
        Assert.Single(comment);
        Assert.Equal(TokenClass.Comment, comment[0].Type);
        // EndIndex is the position of the last character: the 13-character comment ends at 12, and
        // include ends at 6.
        Assert.Equal(12, comment[0].EndIndex);

        var directive = tokenizer.TokenizeLine(null, "include common.mk", ref state, null).ToArray();
        Assert.Equal(TokenClass.Keyword, directive[0].Type);
        Assert.Equal(6, directive[0].EndIndex);

        var rule = tokenizer.TokenizeLine(null, "all: main.o", ref state, null).ToArray();
        Assert.Equal(TokenClass.String, rule[0].Type);
        // The token is just all, ending at 2 before the colon.
        Assert.Equal(2, rule[0].EndIndex);

        // "$(CFL" at the end of the line is a variable name being typed: the last token asks for
        // member completion, and the variable being assigned has its own colour.
        var assignment = tokenizer.TokenizeLine(null, "LDFLAGS = $(CFL", ref state, null).ToArray();
        // LDFLAGS ends at 6 with colour 5; the 15-character line's last token ends at 14, the
        // final L of CFL.
        Assert.Equal(6, assignment[0].EndIndex);
        Assert.Equal(5u, assignment[0].Color);
        Assert.Equal(CommandStatus.MemberSelect, assignment[assignment.Length - 1].Trigger);
        Assert.Equal(14, assignment[assignment.Length - 1].EndIndex);
    }
}
