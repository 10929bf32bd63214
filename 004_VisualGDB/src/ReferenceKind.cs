/*
 * Defines the reference categories a symbol explorer can show, some SymbolInfo helpers, and a
 * reader for a packed binary record table. ReferenceKind wraps one PermissionFlags value, and each
 * flag stands for a reference category: Read means Inheritance, Execute means Calls, and so on.
 * The same mapping shows up in the label, the icon, the RelationKind conversion and the
 * per-symbol-kind applicability masks, so all of them must change together.
 * RawTableRecord.ParseRecords reads a string table first and then the records that point into it
 * by key, moving one shared offset forward through the small Read helpers.
 */
#pragma warning disable 1591 // don't warn about missing documentation comments


using System;
using System.Collections.Generic;

/// <summary>
/// Value type that holds one category. Equality of categories is decided by comparing Kind.
/// </summary>
public struct ReferenceKind
{
    public readonly PermissionFlags Kind;

    public ReferenceKind(PermissionFlags kind)
    {
        Kind = kind;
    }

    /// <summary>
    /// Returns the category twice, paired with false and then true, so a caller gets both explorer
    /// entries in a fixed order.
    /// </summary>
    public ExplorerSymbol[] GetVariants()
    {
        return new ExplorerSymbol[] { new ExplorerSymbol(this, false), new ExplorerSymbol(this, true) };
    }

    /// <summary>
    /// Any RelationKind without a case here maps to None, so callers should check HasKind on the
    /// result.
    /// </summary>
    public static ReferenceKind FromKind(RelationKind kind)
    {
        switch (kind)
        {
            default:
                return None;
            case RelationKind.Inheritance:
                return Inheritance;
            case RelationKind.Overrides:
                return Overrides;
            case RelationKind.Calls:
                return Calls;
            case RelationKind.CodeData:
                return CodeData;
            case RelationKind.Lifecycle:
                return Lifecycle;
            case RelationKind.Instances:
                return Instances;
            case RelationKind.TypeReferences:
                return TypeReferences;
        }
    }

    /// <summary>
    /// Gives each listed flag its own power-of-two bit from 1 to 64, so several categories can be
    /// ORed into one uint mask. Any kind without a case, including None, yields 0.
    /// </summary>
    public uint GetBitMask()
    {
        PermissionFlags kind = Kind;
        switch (kind)
        {
            default:
                return 0u;
            case PermissionFlags.Read:
                return 1u;
            case PermissionFlags.Write:
                return 2u;
            case PermissionFlags.Execute:
                return 4u;
            case PermissionFlags.Delete:
                return 8u;
            case PermissionFlags.Admin:
                return 16u;
            case PermissionFlags.Modify:
                return 32u;
            case PermissionFlags.Share:
                return 64u;
        }
    }

    public bool HasKind
    {
        get
        {
            return (uint)Kind != 0u;
        }
    }

    /// <summary>
    /// True for every specified category except Implementations (Create).
    /// </summary>
    public bool HasNonImplementations
    {
        get
        {
            return HasKind && Kind != PermissionFlags.Create;
        }
    }

    public bool IsSpecified
    {
        get
        {
            return HasKind;
        }
    }

    /// <summary>
    /// True when Kind shares a set bit with the mask for the symbol kind. For example,
    /// SymbolKind.Field's mask is Delete | Modify, so CodeData and Instances are the categories
    /// listed for it. An unlisted symbol kind gets None, so nothing applies to it.
    /// </summary>
    public bool AppliesTo(SymbolKind symbolKind)
    {
        return (GetApplicableKinds(symbolKind) & Kind) != 0;
    }

    /// <summary>
    /// Only TypeReferences (Share) and Implementations (Create) count as type-related.
    /// </summary>
    public bool IsTypeRelated
    {
        get
        {
            return Kind == PermissionFlags.Share || Kind == PermissionFlags.Create;
        }
    }

    /// <summary>
    /// Chooses the cursor category with the same name as the reference category. Unmatched kinds
    /// fall back to Unknown.
    /// </summary>
    public CursorCategory Icon
    {
        get
        {
            switch (Kind)
            {
                default:
                    return CursorCategory.Unknown;
                case PermissionFlags.Execute:
                    return CursorCategory.Calls;
                case PermissionFlags.Write:
                    return CursorCategory.Overrides;
                case PermissionFlags.Read:
                    return CursorCategory.Inheritance;
                case PermissionFlags.Delete:
                    return CursorCategory.CodeData;
                case PermissionFlags.Create:
                    return CursorCategory.Implementations;
                case PermissionFlags.Modify:
                    return CursorCategory.Instances;
                case PermissionFlags.Share:
                    return CursorCategory.TypeReferences;
                case PermissionFlags.Admin:
                    return CursorCategory.Lifecycle;
            }
        }
    }

    /// <summary>
    /// Class-like kinds get Inheritance, Instances, TypeReferences and Lifecycle. Callable kinds
    /// get Calls and CodeData plus others. Only the virtual and override methods also get Overrides
    /// (Write), and static functions leave out Implementations (Create).
    /// </summary>
    private static PermissionFlags GetApplicableKinds(SymbolKind symbolKind)
    {
        switch (symbolKind)
        {
            default:
                return PermissionFlags.None;
            case SymbolKind.Class:
            case SymbolKind.Struct:
            case SymbolKind.Union:
            case SymbolKind.ClassTemplate:
            case SymbolKind.StructTemplate:
                return PermissionFlags.Read | PermissionFlags.Modify | PermissionFlags.Share | PermissionFlags.Admin;
            case SymbolKind.Function:
            case SymbolKind.Method:
            case SymbolKind.Constructor:
            case SymbolKind.Destructor:
                return PermissionFlags.Execute | PermissionFlags.Delete | PermissionFlags.Create | PermissionFlags.Modify | PermissionFlags.Share | PermissionFlags.Admin;
            case SymbolKind.StaticFunction:
            case SymbolKind.StaticMethod:
                return PermissionFlags.Execute | PermissionFlags.Delete | PermissionFlags.Modify | PermissionFlags.Share | PermissionFlags.Admin;
            case SymbolKind.VirtualMethod:
            case SymbolKind.PureVirtualMethod:
            case SymbolKind.OverrideMethod:
                return PermissionFlags.Write | PermissionFlags.Execute | PermissionFlags.Delete | PermissionFlags.Modify | PermissionFlags.Share | PermissionFlags.Admin;
            case SymbolKind.Variable:
            case SymbolKind.Field:
            case SymbolKind.EnumConstant:
                return PermissionFlags.Delete | PermissionFlags.Modify;
            case SymbolKind.FunctionTemplate:
            case SymbolKind.MethodTemplate:
            case SymbolKind.Operator:
            case SymbolKind.ConversionOperator:
                return PermissionFlags.Execute | PermissionFlags.Delete | PermissionFlags.Create | PermissionFlags.Modify;
        }
    }

    /// <summary>
    /// These labels are what the user sees. An unmapped kind, None included, renders as "???".
    /// </summary>
    public override string ToString()
    {
        PermissionFlags kind = Kind;
        switch (kind)
        {
            default:
                return "???";
            case PermissionFlags.Read:
                return "Inheritance";
            case PermissionFlags.Write:
                return "Overrides";
            case PermissionFlags.Execute:
                return "Calls";
            case PermissionFlags.Delete:
                return "Code/Data";
            case PermissionFlags.Create:
                return "Implementations";
            case PermissionFlags.Modify:
                return "Instances";
            case PermissionFlags.Share:
                return "Type References";
            case PermissionFlags.Admin:
                return "Lifecycle";
        }
    }

    /// <summary>
    /// Matches only when this is Implementations and the other is Overrides. The check is not
    /// symmetric, so swapping the arguments returns false.
    /// </summary>
    public bool MatchesOverride(ReferenceKind other)
    {
        if (other.Kind == PermissionFlags.Write && Kind == PermissionFlags.Create)
        {
            return true;
        }
        return false;
    }

    public static readonly ReferenceKind Inheritance = new ReferenceKind(PermissionFlags.Read);

    public static readonly ReferenceKind Overrides = new ReferenceKind(PermissionFlags.Write);

    public static readonly ReferenceKind Calls = new ReferenceKind(PermissionFlags.Execute);

    public static readonly ReferenceKind CodeData = new ReferenceKind(PermissionFlags.Delete);

    public static readonly ReferenceKind Implementations = new ReferenceKind(PermissionFlags.Create);

    public static readonly ReferenceKind Instances = new ReferenceKind(PermissionFlags.Modify);

    public static readonly ReferenceKind TypeReferences = new ReferenceKind(PermissionFlags.Share);

    public static readonly ReferenceKind Lifecycle = new ReferenceKind(PermissionFlags.Admin);

    public static readonly ReferenceKind None = new ReferenceKind(PermissionFlags.None);

    /// <summary>
    /// Lists the eight real categories in display order. None is left out.
    /// </summary>
    public static readonly ReferenceKind[] All = new ReferenceKind[]
    {
        Inheritance,
        Overrides,
        Calls,
        CodeData,
        Implementations,
        Instances,
        TypeReferences,
        Lifecycle
    };
}


public static class ReferenceExtensions
{
    public static string ToDisplayString(this SymbolInfo symbol)
    {
        return Localizer.Format(symbol.Name, MemberFlags.Qualified);
    }

    /// <summary>
    /// Masks the size with ItemSize.Maximal and then decides. Medium symbols are never reported.
    /// Small symbols are reported unless they are static functions that live in this same file with
    /// no overlay. Every other size, Large included, is reported.
    /// </summary>
    public static bool ShouldReport(this SymbolInfo symbol, FileHandle file)
    {
        // Uses the path as stored, without making it full, so the comparison below sees the raw
        // file path.
        string path = GetNormalizedPath(file, false);
        switch (symbol.Size & ItemSize.Maximal)
        {
            default:
                return true;
            case ItemSize.Small:
                return SymbolKindExtensions.IsNotStaticFunction(symbol.Kind) || (file.Overlay != null || !CppSession.PathsMatch(path, symbol.FilePath));
            case ItemSize.Medium:
                return false;
        }
    }

    /// <summary>
    /// The descriptor's boolean is true only when the masked size equals Large. ToOptions sets
    /// HasAlternate by the same rule.
    /// </summary>
    public static CppSession.SourceDescriptor ToDescriptor(this SymbolInfo symbol)
    {
        return new CppSession.SourceDescriptor(symbol.Name, (symbol.Size & ItemSize.Maximal) == ItemSize.Large, null);
    }

    public static CppSession.SearchRequest ToOptions(this SymbolInfo symbol, DisplayFormat format = DisplayFormat.Default)
    {
        return new CppSession.SearchRequest
        {
            Name = symbol.Name,
            HasAlternate = (symbol.Size & ItemSize.Maximal) == ItemSize.Large,
            Scope = format
        };
    }

    /// <summary>
    /// When makeFull is set, any exception from resolving the full path is swallowed and the stored
    /// path is returned unchanged.
    /// </summary>
    public static string GetNormalizedPath(this FileHandle file, bool makeFull)
    {
        if (!makeFull)
        {
            return file.Path;
        }
        try
        {
            return PathUtil2.ToFullPath(file.Path);
        }
        catch
        {
        }
        return file.Path;
    }
}


/// <summary>
/// One entry of the packed record table built by ParseRecords.
/// </summary>
public struct RawTableRecord
{
    /// <summary>
    /// Address and Size are read only when the header's namespace bit is set. Otherwise they stay
    /// 0.
    /// </summary>
    public int Address;

    public int Size;

    public int Index;

    public int Length;

    public string Namespace;

    public string Name;

    /// <summary>
    /// Holds the UTF-8 payload. It stays null when the header's data length is 0.
    /// </summary>
    public string Data;

    public bool IsExported;

    /// <summary>
    /// Reads four bytes in the machine's byte order through BitConverter and advances the offset.
    /// It throws before any read that would run past the end.
    /// </summary>
    internal static int ReadInt(byte[] data, ref int offset)
    {
        if (offset + 4 > data.Length)
        {
            throw new Exception("Raw block corrupt");
        }
        int value = BitConverter.ToInt32(data, offset);
        offset += 4;
        return value;
    }

    /// <summary>
    /// The layout is a count followed by that many 4-byte values. A negative count makes the array
    /// allocation throw.
    /// </summary>
    internal static uint[] ReadUIntArray(byte[] data, ref int offset)
    {
        uint[] result = new uint[RawTableRecord.ReadInt(data, ref offset)];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = (uint)RawTableRecord.ReadInt(data, ref offset);
        }
        return result;
    }

    internal static byte ReadByte(byte[] data, ref int offset)
    {
        if (offset >= data.Length)
        {
            throw new Exception("Raw block corrupt");
        }
        return data[offset++];
    }

    /// <summary>
    /// Reads a 4-byte length prefix followed by that many UTF-8 bytes, and leaves the offset just
    /// past the string.
    /// </summary>
    internal static string ReadString(byte[] data, ref int offset)
    {
        if (offset + 4 > data.Length)
        {
            throw new Exception("Raw block corrupt");
        }
        int length = BitConverter.ToInt32(data, offset);
        offset += 4;
        if (offset + length > data.Length)
        {
            throw new Exception("Raw block corrupt");
        }
        string result = System.Text.Encoding.UTF8.GetString(data, offset, length);
        offset += length;
        return result;
    }

    /// <summary>
    /// Returns null for null input. Any truncated field throws "Raw block corrupt".
    /// </summary>
    public static RawTableRecord[] ParseRecords(byte[] data)
    {
        if (data == null)
        {
            return null;
        }
        // Keys are arbitrary ints. A repeated key overwrites the earlier string.
        Dictionary<int, string> strings = new Dictionary<int, string>();
        int offset = 0;
        for (; ; )
        {
            int key = RawTableRecord.ReadInt(data, ref offset);
            // A key of -1 ends the string table, and the records follow right after it.
            if (key == -1)
            {
                break;
            }
            string value = RawTableRecord.ReadString(data, ref offset);
            strings[key] = value;
        }
        List<RawTableRecord> records = new List<RawTableRecord>();
        bool hasMore;
        // The loop is do-while, so at least one record is always read even if the first header's
        // continue bit is clear.
        do
        {
            uint header = (uint)RawTableRecord.ReadInt(data, ref offset);
            RawTableRecord item = default(RawTableRecord);
            // Header bit 0 marks a namespace, bit 1 marks an export, and bit 2 means another
            // record follows. The bits above 2 give the data byte count. For example, header 45
            // (binary 101101) has a namespace, is not exported, has more records, and carries 45
            // >> 3 = 5 data bytes.
            bool hasNamespace = (header & 1u) > 0u;
            item.IsExported = ((header & 2u) > 0u);
            hasMore = ((header & 4u) > 0u);
            int dataLength = (int)(header >> 3);
            // The name is a key into the string table. A key that is not in the table throws
            // KeyNotFoundException.
            item.Name = strings[RawTableRecord.ReadInt(data, ref offset)];
            item.Index = RawTableRecord.ReadInt(data, ref offset);
            item.Length = RawTableRecord.ReadInt(data, ref offset);
            if (hasNamespace)
            {
                // The namespace, Address and Size are present in the stream only when header bit 0
                // is set, and they must be read in this order.
                item.Namespace = strings[RawTableRecord.ReadInt(data, ref offset)];
                item.Address = RawTableRecord.ReadInt(data, ref offset);
                item.Size = RawTableRecord.ReadInt(data, ref offset);
            }
            if (dataLength != 0)
            {
                // The payload has no length prefix of its own, because its byte count comes from
                // the header.
                item.Data = System.Text.Encoding.UTF8.GetString(data, offset, dataLength);
                offset += dataLength;
            }
            records.Add(item);
        }
        while (hasMore);
        return records.ToArray();
    }
}
