/*
 * Outline and index node for a declared symbol taken from a DeclarationSource. The constructor
 * derives the icon and flags from the symbol's kind once. Name, FilterableKind, DriverSymbolId and
 * SourceRange are recomputed from the stored symbol on each access.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;

public partial class SymbolNode : SymbolNodeBase, ISourceNode, ISemanticOutlineNode
{
    public SymbolNode(NodeContext context, DeclarationSource source) : base(context, source)
    {
        symbol = source.d;
        Icon = SymbolIconMapper.a(symbol.b);
        // When the kind maps to no flags, the nullable result falls back to the default flags
        // value.
        Flags = SymbolKinds.h(symbol.b).GetValueOrDefault();
    }

    public LocalVisitableNodeName Name
    {
        get
        {
            // Unlike the macro node, no prefix is placed before the formatted name.
            return new LocalVisitableNodeName(null, symbol.n(NameFormat.i, false, false, null), VisitableNameFlags.None, null);
        }
    }

    public IndexableNameSubtype FilterableKind
    {
        get
        {
            SymbolKind kind = symbol.b;
            // Checks run in order, so the exact matches for namespace and constant win over the
            // broader function, class and variable groupings, and an unmatched kind yields None.
            if (kind == SymbolKind.i)
                return IndexableNameSubtype.Namespace;
            if (kind == SymbolKind.k)
                return IndexableNameSubtype.Constant;
            if (SymbolKinds.i(kind))
                return IndexableNameSubtype.Function;
            if (SymbolKinds.e(kind))
                return IndexableNameSubtype.Class;
            if (SymbolKinds.g(kind))
                return IndexableNameSubtype.Variable;
            return IndexableNameSubtype.None;
        }
    }

    public DriverSpecificSymbolID DriverSymbolId
    {
        get
        {
            return symbol.i.h.e();
        }
    }

    public SourceSpan SourceRange
    {
        get
        {
            return SourceSpan.c(symbol.m, symbol.v);
        }
    }
}
