namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class EFPSummary : PackageSummary
	{
	}
}
