/*
 * Adds nothing to PackageSummary; the package manager list maps this kind to Any and leaves it
 * out.
 */
namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class ProductUpdateSummary : PackageSummary
	{
	}
}
