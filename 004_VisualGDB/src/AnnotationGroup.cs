/// <summary>
/// The group a symbol's code annotations belong to (SymbolKindExtensions2.GetAnnotationGroup):
/// functions (a), other symbols (c), types (d) and variables (e).
/// </summary>
public enum AnnotationGroup
{
	a,
	b,
	c,
	d,
	e,
}
