using System.Linq;
using Xunit;

public class CMakeTokenizerTests
{
    /// <summary>
    /// The CMake editor's colouring (016's CMakeTokenizer, as CMakeLanguageService.GetTokenizer hands
    /// it out): a command name outside brackets is a keyword that starts completion, "(" after
    /// target_link_libraries starts the target list, a variable reference is coloured apart, and an
    /// argument list left open carries its depth to the next line, where words are plain text.
    /// </summary>
    [Fact]
    public void CommandsReferencesAndOpenArgumentListsAreColouredAsTheLanguageSays()
    {
        var tokenizer = new CyraTecImpl.CMake.CMakeLanguageService(false).GetTokenizer();
        int state = 0;
        string line = "target_link_libraries(app ${LIBS}";
        var tokens = tokenizer.TokenizeLine(null, line, ref state, null).ToArray();
        string Text(NativeTokenInfo t) => line.Substring(t.StartIndex, t.EndIndex - t.StartIndex + 1);

        var command = tokens.Single(t => Text(t) == "target_link_libraries");
        Assert.Equal(TokenClass.Keyword, command.Type);
        Assert.Equal(CommandStatus.MemberSelect, command.Trigger);
        Assert.Equal(CommandStatus.MemberSelect | CommandStatus.MatchBraces, tokens.Single(t => Text(t) == "(").Trigger);
        Assert.Equal(TokenClass.Text, tokens.Single(t => Text(t) == "app").Type);
        Assert.Contains(tokens, t => Text(t).Contains("LIBS") && t.Color == (uint)CyraTecImpl.CMake.CMakeLanguageService.CMakeTokenColor.VariableReference);
        Assert.Equal(1, state & 0xFFFFFF);

        string next = "  main)";
        var word = tokenizer.TokenizeLine(null, next, ref state, null).First(t => t.StartIndex == 2);
        Assert.Equal(TokenClass.Text, word.Type);
        Assert.Equal(0, state & 0xFFFFFF);
    }

    /// <summary>
    /// The expression the CMake editor evaluates at a position (016's
    /// CMakeLanguageService.TryGetFullExpression): the ENV{...} reference the position is in, up to
    /// its own "}", and none for a position in a later reference that is not an ENV one.
    /// </summary>
    [Fact]
    public void AnEnvReferenceEndsAtItsOwnBrace()
    {
        var service = new CyraTecImpl.CMake.CMakeLanguageService(false);
        string line = "set(P $ENV{HOME} ${NAME})";
        Assert.True(service.TryGetFullExpression(line, line.IndexOf("HOME"), out int start, out int end));
        Assert.Equal("ENV{HOME}", line.Substring(start, end - start));
        Assert.False(service.TryGetFullExpression(line, line.IndexOf("NAME"), out start, out end));
    }
}
