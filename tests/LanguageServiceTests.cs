using Xunit;

public class LanguageServiceTests
{
    [Fact]
    public void SignatureTipListsTheOverloadsWithTheirParametersAndBrackets()
    {
        // Two overloads of a call written with angle brackets, as the parameter-info tip shows them.
        var overloads = new[]
        {
            new MethodOverload { a = "memcpy", b = "Copies memory", e = "void *", c = new[]
            {
                new MethodOverload.OverloadParameter { a = "dest", b = "destination buffer", c = "void *dest" },
                new MethodOverload.OverloadParameter { a = "n", b = "byte count", c = "size_t n" },
            } },
            new MethodOverload { a = "memcpy", b = "No parameter data", e = "int" },
        };
        var list = new MethodOverloadList(overloads, 1, new DelimiterOptions { b = '<', c = '>' });

        Assert.Equal(2, list.GetCount());
        Assert.Equal("void *", list.GetType(0));
        Assert.Equal(2, list.GetParameterCount(0));
        list.GetParameterInfo(0, 1, out string name, out string display, out string description);
        Assert.Equal(new[] { "n", "size_t n", "byte count" }, new[] { name, display, description });
        Assert.Equal(0, list.GetParameterCount(1));
        Assert.Equal("<", list.OpenBracket);
        Assert.Equal(">", list.CloseBracket);
    }

    [Fact]
    public void SignatureTipWithoutOverloadsOrBracketsFallsBackToEmptyAndDefaultBrackets()
    {
        var list = new MethodOverloadList(null, 0, default(DelimiterOptions));

        Assert.Equal(0, list.GetCount());
        Assert.Equal("(", list.OpenBracket);
        Assert.Equal(")", list.CloseBracket);
    }
}
