using VisualGDBExtensibility;

/// <summary>
/// The symbol parser as the variables that it creates use it for their children.
/// </summary>
public interface IMemberLocationSource
{
	/// <summary>
	/// Where a structure member is declared; the default value when the debug information does not
	/// say.
	/// </summary>
	FileAndLine GetMemberLocation(DwarfType.StructType.Member member);
}
