/*
 * Outline and index node for a preprocessor macro. The name is read once from the source at
 * construction and reused by every property. Name renders it with a "#define" prefix, and
 * filtering always classes macros as constants.
 */
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.SymbolIndexes;
using ZalmeZa.Tools;

public class MacroNode : SymbolNodeBase, ISourceNode, ISemanticOutlineNode
{
    private readonly string macroName;

    public MacroNode(NodeContext context, FileSource source) : base(context, source)
    {
        macroName = source.b.fis;
        Icon = GeneralizedSymbolType.PreprocessorMacro;
    }

    public DriverSpecificSymbolID DriverSymbolId
    {
        get
        {
            // The symbol ID is recomputed from the macro name on each access through bg.h.
            return bg.h(macroName);
        }
    }

    public LocalVisitableNodeName Name
    {
        get
        {
            return new LocalVisitableNodeName("#define", macroName, VisitableNameFlags.None, null);
        }
    }

    public IndexableNameSubtype FilterableKind
    {
        get
        {
            return IndexableNameSubtype.Constant;
        }
    }
}
