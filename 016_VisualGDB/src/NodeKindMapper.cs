using GalleRio;
using ZalmeZa.Tools;

/// <summary>
/// The code map's node kind of an entity of the code database: functions are methods, types and
/// typedefs types, fields, variables and constants data; any other kind has no node (Unknown).
/// </summary>
static class NodeKindMapper
{
    public static CodeMapNodeType FromEntityKind(GeneralizedSymbolType kind)
    {
        switch (kind)
        {
            case GeneralizedSymbolType.Method:
                return CodeMapNodeType.Method;
            case GeneralizedSymbolType.Type:
            case GeneralizedSymbolType.Typedef:
            case GeneralizedSymbolType.Template:
                return CodeMapNodeType.Type;
            case GeneralizedSymbolType.Field:
            case GeneralizedSymbolType.LocalVariable:
            case GeneralizedSymbolType.Constant:
                return CodeMapNodeType.Data;
            default:
                return CodeMapNodeType.Unknown;
        }
    }
}
