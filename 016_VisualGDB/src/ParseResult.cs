/*
 * The result record a parser returns: scopes, diagnostics, members, completions, token info, a
 * declaration locator, a go-to provider and an outline. In default(ParseResult), as the PIO
 * NullParser returns, every field is null.
 */
using System.Collections.Generic;

public struct ParseResult
{
    public ScopeInfo[] Scopes;
    public List<OutlineNode> Diagnostics;
    public MemberInfo[] Members;
    public ICheckResult Completions;
    public SemanticTokenSet FileInfo;
    public ISourceLocator Declaration;
    public IGoToProvider Symbols;
    public OutlineInfo Outline;

    /// <summary>
    /// One object fills each of FileInfo, Declaration and Symbols whose type it is an instance of,
    /// through 'as'. A type matching none leaves them null, like the other fields.
    /// </summary>
    public ParseResult(object extra)
    {
        FileInfo = extra as SemanticTokenSet;
        Declaration = extra as ISourceLocator;
        Symbols = extra as IGoToProvider;
        Scopes = null;
        Diagnostics = null;
        Outline = null;
        Members = null;
        Completions = null;
    }
}
