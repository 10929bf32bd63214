/// <summary>
/// How a name occurs in a qualified expression; SymbolKindExtensions tells the primary (h, l, f)
/// and secondary (u, l, a) qualifier kinds apart.
/// </summary>
public enum ReferenceKind2
{
	None = 0,
	a,
	f,
	h,
	l,
	u,
}
