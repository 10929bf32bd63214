using CppProjectEngine;
using CppProjectEngine.CodeJumps;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using System.Linq;

/// <summary>
/// The code-jumps plane of one reference kind (calls, overrides, inheritance, code/data uses,
/// implementations and the rest of ReferenceKind.All): it navigates only the symbol kinds that the
/// reference kind applies to, searches for the kind's category and shows its results as two sides
/// (parents and children).
/// </summary>
internal class ReferenceKindPlane : ICodeJumpSearchPlane, ICodeJumpPlane
{
    public readonly ReferenceKind Kind;

    public ReferenceKindPlane(ReferenceKind kind)
    {
        Kind = kind;
    }

    public string Name
    {
        get { return Kind.ToString(); }
    }

    public bool IsQuickInfo
    {
        get { return false; }
    }

    /// <summary>
    /// Only the calls plane shows its relations as a call tree.
    /// </summary>
    public bool IsEnabled
    {
        get { return Kind.Kind == PermissionFlags.Execute; }
    }

    public CursorCategory Category
    {
        get { return Kind.Icon; }
    }

    public bool CanNavigate(SymbolKind kind)
    {
        return Kind.AppliesTo(kind);
    }

    /// <summary>
    /// Implementations count as the same kind as Overrides, so a symbol that has overrides but no
    /// implementations falls back from the implementations plane to the overrides plane.
    /// </summary>
    public bool IsSameKind(ICodeJumpSearchPlane other)
    {
        ReferenceKindPlane plane = other as ReferenceKindPlane;
        if (plane == null)
            return false;
        return plane.Kind.Kind == Kind.Kind || plane.Kind.MatchesOverride(Kind);
    }

    static bool IsFunctionPointer(SymbolKind kind)
    {
        switch (kind)
        {
            case SymbolKind.j:
            case SymbolKind.n:
            case SymbolKind.p:
            case SymbolKind.r:
                return true;
            default:
                return false;
        }
    }

    public string GetKind(SymbolKind kind)
    {
        switch (Kind.Kind)
        {
            case PermissionFlags.Execute:
                return "calls";
            case PermissionFlags.Write:
                return "overrides";
            case PermissionFlags.Read:
                return "children";
            case PermissionFlags.Delete:
                return "uses";
            case PermissionFlags.Create:
                if (IsFunctionPointer(kind))
                    return "assigned pointers";
                return "implementations";
            default:
                return Kind.ToString().ToLower();
        }
    }

    /// <summary>
    /// For example, Calls with 2 and 1 gives "2 outgoing calls and 1 incoming call"; if both
    /// counts are 0, it gives "no calls".
    /// </summary>
    public string BuildText(SymbolKind kind, int firstCount, int secondCount, bool withPrefix)
    {
        CountLabel first, second;
        string emptyText;
        switch (Kind.Kind)
        {
            case PermissionFlags.Read:
                first = new CountLabel("base class", "base classes");
                second = new CountLabel("child class", "child classes");
                emptyText = "no base/child classes";
                break;
            case PermissionFlags.Write:
                first = new CountLabel("overridden method");
                second = new CountLabel("overriding method");
                emptyText = "no overrides";
                break;
            case PermissionFlags.Execute:
                first = new CountLabel("outgoing call");
                second = new CountLabel("incoming call");
                emptyText = "no calls";
                break;
            case PermissionFlags.Delete:
                first = second = new CountLabel("data use");
                emptyText = "no data uses";
                break;
            case PermissionFlags.Create:
                if (IsFunctionPointer(kind))
                {
                    first = second = new CountLabel("assigned pointer");
                    emptyText = "no assigned pointers";
                }
                else
                {
                    first = second = new CountLabel("implementation");
                    emptyText = "no implementations";
                }
                break;
            default:
                // The other kinds (instances, type references, lifecycle) count their results
                // as references.
                first = second = new CountLabel("reference");
                emptyText = "no " + GetKind(kind);
                break;
        }

        // Zero counts are dropped as null before joining, so a phrase with one zero count leaves
        // no dangling "and".
        string text = string.Join(" and ", DataExtensions.WhereNotNullArray<string>(new string[] { first.Format(firstCount, true), second.Format(secondCount, true) }));
        if (text == "")
            text = emptyText;
        if (withPrefix)
            text = "Found " + text;
        return text;
    }

    /// <summary>
    /// The primary results are the parents and the fallback results the children. For calls,
    /// definitions change sides: a definition among the primary results is a child, and one among
    /// the fallback results a parent.
    /// </summary>
    public void SplitResults(SymbolKind kind, ReferenceSearch.Result[] primary, ReferenceSearch.Result[] fallback, out ReferenceSearch.Result[] parents, out ReferenceSearch.Result[] children)
    {
        primary = primary ?? new ReferenceSearch.Result[0];
        fallback = fallback ?? new ReferenceSearch.Result[0];
        if (Kind.Kind == PermissionFlags.Execute)
        {
            parents = primary.Where(r => !r.Location.IsDefinition).Concat(fallback.Where(r => r.Location.IsDefinition)).ToArray();
            children = primary.Where(r => r.Location.IsDefinition).Concat(fallback.Where(r => !r.Location.IsDefinition)).ToArray();
        }
        else
        {
            parents = primary;
            children = fallback;
        }
    }

    public override string ToString()
    {
        return Name;
    }
}
