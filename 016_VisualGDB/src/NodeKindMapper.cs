using GalleRio;

/// <summary>
/// The code map's node kind of an entity of the code database: callables are methods, type-like
/// kinds types, fields and variables data; any other kind has no node (Unknown).
/// </summary>
static class NodeKindMapper
{
    public static CodeMapNodeType FromEntityKind(SymbolKind kind)
    {
        if (kind.IsCallable())
            return CodeMapNodeType.Method;
        if (kind.IsTypeLike())
            return CodeMapNodeType.Type;
        if (kind.IsFieldOrVariable() || kind.IsDataMember())
            return CodeMapNodeType.Data;
        return CodeMapNodeType.Unknown;
    }
}
