/*
 * Extension methods that classify symbol kinds, reference kinds, cursor categories and access flag
 * sets. GetKindDescription gives display text for each SymbolKind. The predicates group kinds into
 * callable, data, type-like and parameter-like sets, and GetOutlineFlags combines those sets to
 * choose outline node flags. The AccessFlagSet helpers split one byte into a low four-bit value
 * and the remaining high bits, and read the low bits as AssignmentKind or AccessMode depending on
 * whether flag f is set.
 */
using System;
using ZalmeZa;
using ZalmeZa.Parsing.SemanticOutline;

public static class SymbolKindExtensions
{
    public static string GetKindDescription(this SymbolKind kind)
    {
        // Any kind not listed below gets "Unknown" rather than an exception.
        switch (kind)
        {
            case SymbolKind.s: return "Class template";
            case SymbolKind.i: return "Enum constant";
            case SymbolKind.m: return "Field";
            case SymbolKind.x: return "Function template";
            case SymbolKind.w: return "Function";
            case SymbolKind.d: return "Label";
            case SymbolKind.u: return "Local variable";
            case SymbolKind.h: return "Preprocessor macro";
            case SymbolKind.e: return "Method";
            case SymbolKind.a: return "Static method";
            case SymbolKind.e1: return "Namespace";
            case SymbolKind.l: return "Function argument";
            case SymbolKind.f: return "Static field";
            case SymbolKind.y: return "Static function";
            case SymbolKind.o: return "Enum";
            case SymbolKind.f1: return "Variable";
            case SymbolKind.q: return "Constuctor/destructor";
            case SymbolKind.t: return "Template type";
            case SymbolKind.v: return "Template value";
            case SymbolKind.b1: return "Virtual method";
            case SymbolKind.z: return "Virtual destructor";
            case SymbolKind.d1: return "Implicit method";
            case SymbolKind.g1: return "Translation unit";
            case SymbolKind.g: return "Pure virtual method";
            // j and p both return "Function pointer", so the text alone does not tell them apart;
            // IsDataMember accepts both, but only p is also parameter-like.
            case SymbolKind.j: return "Function pointer";
            case SymbolKind.n: return "Function pointer field";
            case SymbolKind.r: return "Function pointer static field";
            case SymbolKind.p: return "Function pointer";
            case SymbolKind.c: return "Struct";
            case SymbolKind.c1: return "Class";
            case SymbolKind.a1: return "Typedef";
            default: return "Unknown";
        }
    }

    public static bool IsCallable(this SymbolKind kind)
    {
        // Covers the nine kinds described as function templates, functions, methods and
        // constructors/destructors, plus their static and virtual variants; the function pointer
        // kinds j and p are not callable.
        switch (kind)
        {
            case SymbolKind.x:
            case SymbolKind.w:
            case SymbolKind.e:
            case SymbolKind.a:
            case SymbolKind.y:
            case SymbolKind.q:
            case SymbolKind.b1:
            case SymbolKind.z:
            case SymbolKind.g:
            return true;
        }
        return false;
    }

    /// <summary>
    /// True for every kind except y (described as "Static function"), including kinds that are not
    /// functions at all.
    /// </summary>
    public static bool IsNotStaticFunction(this SymbolKind kind) => kind != SymbolKind.y ? true : false;

    public static bool IsDataMember(this SymbolKind kind)
    {
        // Nine kinds described as fields, variables, locals, arguments and function pointers; u, l
        // and p are also parameter-like, so this set overlaps IsParameterLike.
        switch (kind)
        {
            case SymbolKind.m:
            case SymbolKind.u:
            case SymbolKind.l:
            case SymbolKind.f:
            case SymbolKind.f1:
            case SymbolKind.j:
            case SymbolKind.n:
            case SymbolKind.r:
            case SymbolKind.p:
            return true;
        }
        return false;
    }

    public static bool IsFieldOrVariable(this SymbolKind kind)
    {
        // Only the four field kinds, with static and function-pointer fields included; f1
        // ("Variable") and locals are excluded.
        switch (kind)
        {
            case SymbolKind.m:
            case SymbolKind.f:
            case SymbolKind.n:
            case SymbolKind.r:
            return true;
        }
        return false;
    }

    public static string GetKeywordPrefix(this SymbolKind kind)
    {
        // Each prefix ends in a space so it can be joined directly to a name; kinds with no
        // keyword return null, not an empty string.
        switch (kind)
        {
            case SymbolKind.b1:
            case SymbolKind.z:
            case SymbolKind.g:
                return "virtual ";

            case SymbolKind.a1:
                return "typedef ";

            // r, the function pointer static field, gets "static " just as f does.
            case SymbolKind.a:
            case SymbolKind.f:
            case SymbolKind.y:
            case SymbolKind.r:
                return "static ";

            case SymbolKind.e1:
                return "namespace ";
        }

        return null;
    }

    public static Nullable<SemanticOutlineNodeFlags> GetOutlineFlags(this SymbolKind kind)
    {
        // The callable, data, type-like and namespace sets are disjoint, so the check order does
        // not change the result. Only callable kinds get DoNotRecurse, and only type-like kinds
        // get ChildrenMayHaveAnnotations. Namespace e1 gets the type-like set minus
        // ChildrenMayHaveAnnotations. Every other kind, for example i, d, h, t, v, d1 or g1,
        // returns null.
        if (IsCallable(kind))
            return SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.DoNotRecurse | SemanticOutlineNodeFlags.SuggestEditingScope | 
                SemanticOutlineNodeFlags.ExportedAtomically | SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;
        if (IsDataMember(kind))
            return SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.ExportedAtomically;
        if (IsTypeLike(kind))
            return SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.SuggestEditingScope |
                SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation | SemanticOutlineNodeFlags.ChildrenMayHaveAnnotations;
        if (kind == SymbolKind.e1)
            return SemanticOutlineNodeFlags.CanAutoSelectFromRange | SemanticOutlineNodeFlags.SuggestEditingScope | SemanticOutlineNodeFlags.CreateNavigationAnnotation | SemanticOutlineNodeFlags.CreateAuxiliaryScopeAnnotation;

        return null;
    }

    public static bool IsTypeLike(this SymbolKind kind)
    {
        switch (kind)
        {
            // Includes a1 ("Typedef") alongside s, o, c and c1, so typedefs get the type outline
            // flags.
            case SymbolKind.s:
            case SymbolKind.o:
            case SymbolKind.c:
            case SymbolKind.c1:
            case SymbolKind.a1:
            return true;
        }
        return false;
    }

    public static bool IsParameterLike(this SymbolKind kind)
    {
        switch (kind)
        {
            // t and v, the template kinds, are in no other set here, so GetOutlineFlags returns
            // null for them.
            case SymbolKind.u:
            case SymbolKind.l:
            case SymbolKind.t:
            case SymbolKind.v:
            case SymbolKind.p:
            return true;
        }
        return false;
    }

    public static bool IsPrimaryQualifier(this ReferenceKind2 kind)
    {
        // l is also accepted by IsSecondaryQualifier, so a reference of kind l counts as both
        // primary and secondary.
        switch (kind)
        {
            case ReferenceKind2.h:
            case ReferenceKind2.l:
            case ReferenceKind2.f:
            return true;
        }
        return false;
    }

    public static bool IsSecondaryQualifier(this ReferenceKind2 kind)
    {
        switch (kind)
        {
            case ReferenceKind2.u:
            case ReferenceKind2.l:
            case ReferenceKind2.a:
            return true;
        }
        return false;
    }

    public static AssignmentKind GetReferenceFlags(this AccessFlagSet flags)
    {
        // Returns the low four bits as AssignmentKind only when bit f is clear; with f set, the
        // same bits belong to GetSemanticFlags. A set whose low nibble is 5 yields
        // (AssignmentKind)5.
        if (flags.IsReference())
            throw new Exception("This access flag set does not contain reference flags");
        return (AssignmentKind)((byte)flags & 15);
    }

    /// <summary>
    /// Masks with 0xF0, which drops the low nibble read by GetReferenceFlags and GetSemanticFlags.
    /// </summary>
    public static AccessFlagSet WithoutReferenceFlags(this AccessFlagSet flags) => flags & (AccessFlagSet)0xF0;

    /// <summary>
    /// True when any bit of flag is set in flags, not only when all of them are.
    /// </summary>
    public static bool HasFlag(this AccessFlagSet flags, AccessFlagSet flag) => (flags & flag) != 0;

    /// <summary>
    /// Called as a static method because flags.HasFlag(...) would bind to Enum.HasFlag. That
    /// instance method takes precedence over extensions and requires all bits to be set.
    /// </summary>
    public static bool IsReference(this AccessFlagSet flags) => SymbolKindExtensions.HasFlag(flags, AccessFlagSet.f);

    public static AccessMode GetSemanticFlags(this AccessFlagSet flags)
    {
        // Mirrors GetReferenceFlags: it requires bit f to be set and reads the same low four bits
        // as AccessMode.
        if (!flags.IsReference())
            throw new Exception("This access flag set does not contain semantic flags");
        return (AccessMode)((byte)flags & 15);
    }

    public static bool IsCompoundKind(this CursorCategory category)
    {
        // h plus the field, method, argument and local categories; every other category is not
        // compound.
        switch (category)
        {
            case CursorCategory.h:
            case CursorCategory.Field:
            case CursorCategory.StaticField:
            case CursorCategory.Method:
            case CursorCategory.StaticMethod:
            case CursorCategory.Argument:
            case CursorCategory.Local:
            return true;
        }
        return false;
    }
}
