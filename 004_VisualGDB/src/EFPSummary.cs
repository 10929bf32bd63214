using System.Text.RegularExpressions;
using BSPEngine;

/// <summary>
/// An installed embedded framework package (EFP.xml) as BspManager keeps it: its folder, the
/// package and the filter of the GNU targets it serves (null: any).
/// </summary>
internal class EFPSummary
{
	public readonly string Directory;
	public readonly EmbeddedFrameworkPackage Package;
	public readonly Regex GNUTargetFilter;

	/// <summary>
	/// The package's ID.
	/// </summary>
	public string ID => Package?.PackageID;

	public EFPSummary(string directory, EmbeddedFrameworkPackage package)
	{
		Directory = directory;
		Package = package;
		if (package.GNUTargetFilter != null)
			GNUTargetFilter = new Regex(package.GNUTargetFilter);
	}

	public override string ToString() => Directory;
}
