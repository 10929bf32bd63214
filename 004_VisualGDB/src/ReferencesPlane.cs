/*
 * Describes a disabled references plane that allows navigation for every symbol kind and builds
 * its text from two counts, each formatted by CountLabel and joined with " and ".
 */
using CppProjectEngine;
using CppProjectEngine.CodeJumps;
using CppProjectEngine.Interfaces;
using MeldeTia.Tools;
using System.Linq;

internal class ReferencesPlane : ICodeJumpSearchPlane, ICodeJumpPlane
{
    public string Name
    {
        get { return "References"; }
    }
    public bool IsQuickInfo
    {
        get { return false; }
    }
    public bool IsEnabled
    {
        get { return false; }
    }
    public string GetKind(SymbolKind kind)
    {
        return "references";
    }
    public string BuildText(SymbolKind kind, int firstCount, int secondCount, bool withPrefix)
    {
        CountLabel s = new CountLabel("reference", null);
        // Both counts use the same CountLabel, and entries that WhereNotNullArray leaves out are
        // skipped, so a single remaining part appears without " and ".
        string value = string.Join(" and ", DataExtensions.WhereNotNullArray<string>(new string[] {
            s.Format(firstCount, true), s.Format(secondCount, true)
            }));
        // The joined text is empty when no part is left, and with withPrefix this fallback becomes
        // "Found no references".
        if (value == "")
            value = "no references";
        if (withPrefix)
            value = "Found " + value;
        return value;
    }
    public bool CanNavigate(SymbolKind kind)
    {
        return true;
    }
    public CursorCategory Category
    {
        get { return CursorCategory.p; }
    }

    public override string ToString()
    {
        return "References";
    }

    public bool IsSameKind(ICodeJumpSearchPlane other)
    {
        return false;
    }
}
