/// <summary>
/// The access of a class member, shown as an overlay on its icon (IconCatalog.OverlayImages):
/// protected (c) and private (d) members have one.
/// </summary>
public enum EnumFlags
{
	a,
	/// <summary>
	/// Public.
	/// </summary>
	b,
	/// <summary>
	/// Protected.
	/// </summary>
	c,
	/// <summary>
	/// Private.
	/// </summary>
	d,
}
