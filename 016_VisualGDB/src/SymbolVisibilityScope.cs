/// <summary>
/// Symbol visibility levels; None is 0, so default(SymbolVisibilityScope) is None.
/// </summary>
public enum SymbolVisibilityScope
{
    None = 0,
    Private = 1,
    Protected = 2,
    Public = 3,
    Internal = 4,
    Global = 5,
}
