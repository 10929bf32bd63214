using VisualGDBExtensibility;

/// <summary>
/// The symbol parser as the variables that it creates use it for their children.
/// </summary>
public interface ya1
{
	/// <summary>
	/// Where a structure member is declared; the default value when the debug information does not
	/// say.
	/// </summary>
	FileAndLine a_4(o61.k.bxc member);
}
