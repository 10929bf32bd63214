/// <summary>
/// Which entries of an ELF symbol table ElfBase.ReadSymbols returns, and how.
/// </summary>
public struct ResolverOptions
{
	/// <summary>
	/// Drops symbols whose value is zero.
	/// </summary>
	public bool SkipZeroAddresses;
	/// <summary>
	/// Keeps symbols without a name (the null entry, section symbols), so that every index is
	/// present.
	/// </summary>
	public bool IncludeUnnamed;
	/// <summary>
	/// Keeps names that start with '$' (ARM mapping symbols such as $t and $d).
	/// </summary>
	public bool IncludeMappingSymbols;
	/// <summary>
	/// On ARM, clears the Thumb bit of every address except those of data objects.
	/// </summary>
	public bool ClearThumbBit;
	/// <summary>
	/// Adds a sized symbol for each name_start/name_end or name_start/name_size marker pair.
	/// </summary>
	public bool DeriveFromMarkers;

	public static ResolverOptions Default => new ResolverOptions { ClearThumbBit = true };

	/// <summary>
	/// Every entry, the unnamed ones included, with its address as stored.
	/// </summary>
	public static ResolverOptions AddNullStringForZeroItem => new ResolverOptions { IncludeUnnamed = true, IncludeMappingSymbols = true };
}
