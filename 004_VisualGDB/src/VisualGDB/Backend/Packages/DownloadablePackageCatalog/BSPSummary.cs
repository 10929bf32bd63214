namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class BSPSummary : PackageSummary
	{
	}
}
