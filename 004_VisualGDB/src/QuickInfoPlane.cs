/*
 * Describes a disabled, non-navigable quick-info plane named "Summary" whose text is always empty
 * and which never counts as the same kind as another plane.
 */
using CppProjectEngine;
using CppProjectEngine.CodeJumps;
using CppProjectEngine.Interfaces;

internal class QuickInfoPlane : ICodeJumpSearchPlane, ICodeJumpPlane
{
    public string Name
    {
        get { return "Summary"; }
    }
    public bool IsQuickInfo
    {
        get { return true; }
    }
    public bool IsEnabled
    {
        get { return false; }
    }
    public string BuildText(SymbolKind kind, int firstCount, int secondCount, bool withPrefix)
    {
        return "";
    }
    public string GetKind(SymbolKind kind)
    {
        return "info";
    }
    public bool CanNavigate(SymbolKind kind)
    {
        return false;
    }
    public CursorCategory Category
    {
        get { return CursorCategory.l; }
    }

    public override string ToString()
    {
        return "Quick Info";
    }

    /// <summary>
    /// Returns false even for another QuickInfoPlane instance, so no two planes of this type match
    /// by kind.
    /// </summary>
    public bool IsSameKind(ICodeJumpSearchPlane other)
    {
        return false;
    }
}
