using System.Collections.Generic;

/// <summary>
/// Result of a parse; the constructor keeps the argument in whichever of FileInfo, Declaration or
/// Symbols its type matches and leaves the rest null.
/// </summary>
public struct ParseResult
{
    public ScopeInfo[] Scopes;
    public List<DiagnosticInfo> Diagnostics;
    public MemberInfo[] Members;
    public CompletionSource Completions;
    public CompletionSourceBase FileInfo;
    public DeclarationInfo Declaration;
    public SymbolSource Symbols;
    public OutlineInfo Outline;

    public ParseResult(object extra)
    {
        FileInfo = extra as CompletionSourceBase;
        Declaration = extra as DeclarationInfo;
        Symbols = extra as SymbolSource;
        Scopes = null;
        Diagnostics = null;
        Outline = null;
        Members = null;
        Completions = null;
    }
}
