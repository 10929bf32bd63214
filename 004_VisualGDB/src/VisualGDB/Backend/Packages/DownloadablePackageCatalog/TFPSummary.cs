namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class TFPSummary : PackageSummary
	{
	}
}
