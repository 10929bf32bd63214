/*
 * Decides, for a SymbolKind, whether its symbols get annotated under the code-jump settings and
 * which AnnotationGroup they belong to; the two methods are independent lookups with no shared
 * state.
 */
using CppProjectEngine.Settings;

public static class SymbolKindExtensions2
{
    /// <summary>
    /// Each listed kind is gated by one code-jump setting, and setting force to true annotates it
    /// no matter what that setting says.
    /// </summary>
    public static bool ShouldAnnotate(this SymbolKind kind, CppLanguageServiceSettings settings, bool force)
    {
        switch (kind)
        {
            case SymbolKind.m:
            case SymbolKind.f:
            case SymbolKind.n:
            case SymbolKind.r:
                return force || settings.CodeJumps.AnnotateFields;
            case SymbolKind.x:
            case SymbolKind.w:
            case SymbolKind.e:
            case SymbolKind.a:
            case SymbolKind.y:
            case SymbolKind.b1:
            case SymbolKind.z:
            case SymbolKind.g:
                return force || settings.CodeJumps.AnnotateFunctions;
            case SymbolKind.s:
            case SymbolKind.o:
            case SymbolKind.q:
            case SymbolKind.c:
            case SymbolKind.c1:
            case SymbolKind.a1:
                return force || settings.CodeJumps.AnnotateClasses;
            case SymbolKind.f1:
            case SymbolKind.j:
                return force || settings.CodeJumps.AnnotateGlobalVariables;
        }
        // Kinds not listed in the switch are never annotated, even when force is true.
        return false;
    }

    public static AnnotationGroup GetAnnotationGroup(this SymbolKind kind)
    {
        // This check runs before the switch, so any kind IsCallable accepts gets group a
        // regardless of the cases below.
        if (kind.IsCallable())
        {
            return AnnotationGroup.a;
        }
        switch (kind)
        {
            // Unlike the AnnotateClasses list in ShouldAnnotate, q is not listed here, so it ends
            // up in group c unless IsCallable accepts it.
            case SymbolKind.s:
            case SymbolKind.o:
            case SymbolKind.c:
            case SymbolKind.c1:
            case SymbolKind.a1:
                return AnnotationGroup.d;
            case SymbolKind.m:
            case SymbolKind.f:
            case SymbolKind.f1:
            case SymbolKind.j:
            case SymbolKind.n:
            case SymbolKind.r:
                return AnnotationGroup.e;
        }
        // Fallback for every kind that is neither callable nor listed above.
        return AnnotationGroup.c;
    }
}
