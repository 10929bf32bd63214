using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Translates tokens, spans, triggers and commands between the engine types and the Visual Studio
/// package types.
/// </summary>
public static class TokenConversions
{
    #region Main Functions

    /// <summary>
    /// Converts the specified engine trigger flags to VS triggers
    /// </summary>
    /// <param name="bspTrigger">The engine trigger flags.</param>
    /// <returns></returns>
    public static Microsoft.VisualStudio.Package.TokenTriggers ToTokenTriggers(CommandStatus bspTrigger)
    {
        // Each flag is copied separately, so engine flags without a counterpart are dropped rather
        // than cast across.
        Microsoft.VisualStudio.Package.TokenTriggers result = Microsoft.VisualStudio.Package.TokenTriggers.None;
        if ((bspTrigger & CommandStatus.MatchBraces) != 0)
            result |= Microsoft.VisualStudio.Package.TokenTriggers.MatchBraces;
        if ((bspTrigger & CommandStatus.MemberSelect) != 0)
            result |= Microsoft.VisualStudio.Package.TokenTriggers.MemberSelect;
        if ((bspTrigger & CommandStatus.MethodTip) != 0)
            result |= Microsoft.VisualStudio.Package.TokenTriggers.MethodTip;
        if ((bspTrigger & CommandStatus.ParameterEnd) != 0)
            result |= Microsoft.VisualStudio.Package.TokenTriggers.ParameterEnd;
        if ((bspTrigger & CommandStatus.ParameterNext) != 0)
            result |= Microsoft.VisualStudio.Package.TokenTriggers.ParameterNext;
        if ((bspTrigger & CommandStatus.ParameterStart) != 0)
            result |= Microsoft.VisualStudio.Package.TokenTriggers.ParameterStart;
        return result;
    }
    
    /// <summary>
    /// Converts the specified engine severity to VS severity
    /// </summary>
    /// <param name="bspSeverity">The engine severity.</param>
    /// <returns></returns>
    public static Microsoft.VisualStudio.Package.Severity ToSeverity(ParseSeverity bspSeverity)
    {
        switch (bspSeverity)
        {
            case ParseSeverity.Error:
                return Microsoft.VisualStudio.Package.Severity.Error;
            case ParseSeverity.Fatal:
                return Microsoft.VisualStudio.Package.Severity.Fatal;
            case ParseSeverity.Hint:
                return Microsoft.VisualStudio.Package.Severity.Hint;
            case ParseSeverity.Warning:
                return Microsoft.VisualStudio.Package.Severity.Warning;
            default:
                // Unlisted values are cast numerically, which assumes both enums share the same
                // underlying numbers.
                return (Microsoft.VisualStudio.Package.Severity)bspSeverity;
        }
    }

    /// <summary>
    /// Converts the specified VS triggers to engine trigger flags
    /// </summary>
    /// <param name="VSTrigger">The Visual Studio trigger.</param>
    /// <returns></returns>
    public static CommandStatus ToTokenTriggerFlags(Microsoft.VisualStudio.Package.TokenTriggers VSTrigger)
    {
        // Mirror of ToTokenTriggers; only the six listed triggers round-trip, anything else is
        // lost.
        CommandStatus bspResult = CommandStatus.None;
        if((VSTrigger & Microsoft.VisualStudio.Package.TokenTriggers.MatchBraces)!=0)
            bspResult |= CommandStatus.MatchBraces;
        if ((VSTrigger & Microsoft.VisualStudio.Package.TokenTriggers.MemberSelect) != 0)
            bspResult |= CommandStatus.MemberSelect;
        if ((VSTrigger & Microsoft.VisualStudio.Package.TokenTriggers.MethodTip) != 0)
            bspResult |= CommandStatus.MethodTip;
        if ((VSTrigger & Microsoft.VisualStudio.Package.TokenTriggers.ParameterEnd) != 0)
            bspResult |= CommandStatus.ParameterEnd;
        if ((VSTrigger & Microsoft.VisualStudio.Package.TokenTriggers.ParameterNext) != 0)
            bspResult |= CommandStatus.ParameterNext;
        if ((VSTrigger & Microsoft.VisualStudio.Package.TokenTriggers.ParameterStart) != 0)
            bspResult |= CommandStatus.ParameterStart;
        return bspResult;
    }
    
    /// <summary>
    /// Converts the specified engine token kind to VS TokenType.
    /// </summary>
    /// <param name="BSPType">The engine token kind.</param>
    /// <returns></returns>
    public static Microsoft.VisualStudio.Package.TokenType ToTokenType(TokenClass BSPType)
    {
        switch (BSPType)
        {
            case TokenClass.Comment:
                return Microsoft.VisualStudio.Package.TokenType.Comment;
            case TokenClass.Delimiter:
                return Microsoft.VisualStudio.Package.TokenType.Delimiter;
            case TokenClass.Identifier:
                return Microsoft.VisualStudio.Package.TokenType.Identifier;
            case TokenClass.Keyword:
                return Microsoft.VisualStudio.Package.TokenType.Keyword;
            case TokenClass.LineComment:
                return Microsoft.VisualStudio.Package.TokenType.LineComment;
            case TokenClass.Literal:
                return Microsoft.VisualStudio.Package.TokenType.Literal;
            case TokenClass.Operator:
                return Microsoft.VisualStudio.Package.TokenType.Operator;
            case TokenClass.String:
                return Microsoft.VisualStudio.Package.TokenType.String;
            case TokenClass.Text:
                return Microsoft.VisualStudio.Package.TokenType.Text;
            case TokenClass.Unknown:
                return Microsoft.VisualStudio.Package.TokenType.Unknown;
            case TokenClass.WhiteSpace:
                return Microsoft.VisualStudio.Package.TokenType.WhiteSpace;
            default:
                // Unknown token kinds fall back to Unknown instead of throwing.
                return Microsoft.VisualStudio.Package.TokenType.Unknown;
        }
    }

    /// <summary>
    /// Converts the specified Visual Studio TokenType to the engine token kind.
    /// </summary>
    /// <param name="VSType">Type of the Visual Studio.</param>
    /// <returns></returns>
    public static TokenClass ToTokenKind(Microsoft.VisualStudio.Package.TokenType VSType)
    {
        switch (VSType)
        {
            case Microsoft.VisualStudio.Package.TokenType.Comment:
                return TokenClass.Comment;
            case Microsoft.VisualStudio.Package.TokenType.Delimiter:
                return TokenClass.Delimiter;
            case Microsoft.VisualStudio.Package.TokenType.Identifier:
                return TokenClass.Identifier;
            case Microsoft.VisualStudio.Package.TokenType.Keyword:
                return TokenClass.Keyword;
            case Microsoft.VisualStudio.Package.TokenType.LineComment:
                return TokenClass.LineComment;
            case Microsoft.VisualStudio.Package.TokenType.Literal:
                return TokenClass.Literal;
            case Microsoft.VisualStudio.Package.TokenType.Operator:
                return TokenClass.Operator;
            case Microsoft.VisualStudio.Package.TokenType.String:
                return TokenClass.String;
            case Microsoft.VisualStudio.Package.TokenType.Text:
                return TokenClass.Text;
            case Microsoft.VisualStudio.Package.TokenType.Unknown:
                return TokenClass.Unknown;
            case Microsoft.VisualStudio.Package.TokenType.WhiteSpace:
                return TokenClass.WhiteSpace;
            default:
                return TokenClass.Unknown;
        }
    }

    /// <summary>
    /// Converts the specified engine token to a Visual Studio token.
    /// </summary>
    /// <param name="BSPToken">The engine token.</param>
    /// <returns></returns>
    public static Microsoft.VisualStudio.Package.TokenInfo ToTokenInfo(NativeTokenInfo BSPToken)
    {
        // The color is passed through its integer value, so both sides must use matching color
        // numbering.
        return new Microsoft.VisualStudio.Package.TokenInfo { Color = (Microsoft.VisualStudio.Package.TokenColor)(int)BSPToken.Color, EndIndex = BSPToken.EndIndex, StartIndex = BSPToken.StartIndex, Token = BSPToken.Token, Trigger = ToTokenTriggers(BSPToken.Trigger), Type = ToTokenType(BSPToken.Type) };
    }

    /// <summary>
    /// Converts the specified Visual Studio token to the engine variant.
    /// </summary>
    /// <param name="token">The Visual Studio token.</param>
    /// <returns></returns>
    public static NativeTokenInfo ToNativeToken(Microsoft.VisualStudio.Package.TokenInfo token)
    {
        NativeTokenInfo vsToken = new NativeTokenInfo();
        // Color goes back through uint; negative VS colors would wrap to large values.
        vsToken.Color = (uint)token.Color;
        vsToken.EndIndex = token.EndIndex;
        vsToken.StartIndex = token.StartIndex;
        vsToken.Token = token.Token;
        vsToken.Trigger = ToTokenTriggerFlags(token.Trigger);
        vsToken.Type = ToTokenKind(token.Type);
        return vsToken;
    }

    /// <summary>
    /// Updates the specified Visual Studio token from the engine token. (Update instead of creating a new one)
    /// </summary>        
    /// <param name="BSPToken">The engine token.</param>
    /// <param name="VSToken">The VS token.</param>
    public static void FillTokenInfo(NativeTokenInfo BSPToken, Microsoft.VisualStudio.Package.TokenInfo VSToken)
    {
        // Fills the caller's token in place, for APIs that supply the TokenInfo object to
        // populate.
        VSToken.Color = (Microsoft.VisualStudio.Package.TokenColor)(int)BSPToken.Color;
        VSToken.EndIndex = BSPToken.EndIndex;
        VSToken.StartIndex = BSPToken.StartIndex;
        VSToken.Token = BSPToken.Token;
        VSToken.Trigger = ToTokenTriggers(BSPToken.Trigger);
        VSToken.Type = ToTokenType(BSPToken.Type);
    }

    /// <summary>
    /// Converts the specified engine span to a VS TextSpan.
    /// </summary>
    /// <param name="textSpan">The text span.</param>
    /// <returns></returns>
    public static Microsoft.VisualStudio.TextManager.Interop.TextSpan NativeSpanToTextSpan(SourceSpan textSpan)
    {
        // A null span becomes an all-zero TextSpan, i.e. an empty span at the file start.
        if (textSpan == null)
            return new Microsoft.VisualStudio.TextManager.Interop.TextSpan();
        return new Microsoft.VisualStudio.TextManager.Interop.TextSpan() { iEndIndex = textSpan.EndColumn, iEndLine = textSpan.EndLine, iStartIndex = textSpan.StartColumn, iStartLine = textSpan.StartLine };
    }

    /// <summary>
    /// Converts the specified VS TextSpan to the engine span.
    /// </summary>
    /// <param name="textSpan">The text span.</param>
    /// <returns></returns>
    public static SourceSpan TextSpanToNativeSpan(Microsoft.VisualStudio.TextManager.Interop.TextSpan textSpan)
    {
        return new SourceSpan() { EndColumn = textSpan.iEndIndex, EndLine = textSpan.iEndLine, StartColumn = textSpan.iStartIndex, StartLine = textSpan.iStartLine };
    }

    /// <summary>
    /// Converts the specified source range to text span.
    /// </summary>
    /// <param name="r">The source range.</param>
    /// <returns></returns>
    public static Microsoft.VisualStudio.TextManager.Interop.TextSpan SourceRangeToTextSpan(SourceRange range)
    {
        // The exclusive end maps straight onto the VS end index, so both sides treat the end
        // column as exclusive.
        return new Microsoft.VisualStudio.TextManager.Interop.TextSpan
        {
            iEndIndex = range.ExclusiveEnd.CharOffset,
            iEndLine = range.ExclusiveEnd.Line,
            iStartIndex = range.InclusiveStart.CharOffset,
            iStartLine = range.InclusiveStart.Line,
        };
    }

    /// <summary>
    /// Converts the specified collection of source ranges to the array of text spans.
    /// </summary>
    /// <param name="r">The source ranges.</param>
    /// <returns></returns>
    public static Microsoft.VisualStudio.TextManager.Interop.TextSpan[] SourceRangesToTextSpans(SourceRange[] ranges)
    {
        // The result has the same length and order as the input; a null array throws.
        Microsoft.VisualStudio.TextManager.Interop.TextSpan[] result = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[ranges.Length];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = SourceRangeToTextSpan(ranges[i]);
        }
        return result;
    }

    /// <summary>
    /// Converts the specified VS command to the engine command kind.
    /// </summary>
    /// <param name="VSCommand">The Visual Studio command.</param>
    /// <returns></returns>
    public static CommandKind ToCommandKind(Microsoft.VisualStudio.VSConstants.VSStd97CmdID VSCommand)
    {
        switch(VSCommand)
        {
            case Microsoft.VisualStudio.VSConstants.VSStd97CmdID.GotoDecl: return CommandKind.GotoDeclaration;
            case Microsoft.VisualStudio.VSConstants.VSStd97CmdID.GotoDefn: return CommandKind.GotoDefinition;
            // Go to Reference and Find All References both map to the same engine command.
            case Microsoft.VisualStudio.VSConstants.VSStd97CmdID.GotoRef:
            case Microsoft.VisualStudio.VSConstants.VSStd97CmdID.FindReferences: return CommandKind.FindReferences;
        }
        // Every other command maps to None.
        return CommandKind.None;
    }

    /// <summary>
    /// Creates the token span.
    /// </summary>
    /// <param name="token">The token.</param>
    /// <returns></returns>
    public static TokenSpan ToTokenSpan(this Microsoft.VisualStudio.Package.TokenInfo token)
    {
        return new TokenSpan(token.Token, token.StartIndex, token.EndIndex);
    }
    #endregion
}
