/*
 * Catalog entry for a test framework, installed by default under TestFrameworksDirectory in a
 * folder named after its PackageID.
 */
namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class TFPSummary : PackageSummary
	{
		internal override string DefaultInstallDirectory => System.IO.Path.Combine(AppHost.TestFrameworksDirectory, PackageID);
	}
}
