/// <summary>
/// Values the IDE package works out once per process and shares between its parts.
/// </summary>
internal class PackageGlobals
{
	public static readonly PackageGlobals Current = new PackageGlobals();

	/// <summary>
	/// The directory of the product's executables; null until first resolved.
	/// </summary>
	public string VisualGDBExecutableDir;
}
