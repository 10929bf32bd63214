using Xunit;

public class IdePackageTests
{
    [Fact]
    public void EditorTokensKeepTheirKindTriggersAndColourThroughTheEditor()
    {
        // A CMake command name as the CMake tokenizer reports it: a keyword that starts member
        // completion, coloured with the language's third colourable item.
        var token = new NativeTokenInfo { StartIndex = 0, EndIndex = 13, Type = TokenClass.Keyword, Color = 3, Trigger = CommandStatus.MemberSelect | CommandStatus.MatchBraces, Token = 7 };

        var vsToken = TokenConversions.ToTokenInfo(token);
        Assert.Equal(Microsoft.VisualStudio.Package.TokenType.Keyword, vsToken.Type);
        Assert.Equal(Microsoft.VisualStudio.Package.TokenTriggers.MemberSelect | Microsoft.VisualStudio.Package.TokenTriggers.MatchBraces, vsToken.Trigger);

        var back = TokenConversions.ToNativeToken(vsToken);
        Assert.Equal(TokenClass.Keyword, back.Type);
        Assert.Equal(3u, back.Color);
        Assert.Equal(13, back.EndIndex);
        Assert.Equal(token.Trigger, back.Trigger);
    }

    [Fact]
    public void ParserSeveritiesBecomeTheEditorsSeverities()
    {
        Assert.Equal(Microsoft.VisualStudio.Package.Severity.Error, TokenConversions.ToSeverity(ParseSeverity.Error));
        Assert.Equal(Microsoft.VisualStudio.Package.Severity.Warning, TokenConversions.ToSeverity(ParseSeverity.Warning));
        // A note has no severity of its own in the editor and is shown as a hint.
        Assert.Equal(Microsoft.VisualStudio.Package.Severity.Hint, TokenConversions.ToSeverity(ParseSeverity.Note));
    }
}
