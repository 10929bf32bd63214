namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class EDPSummary : PackageSummary
	{
	}
}
