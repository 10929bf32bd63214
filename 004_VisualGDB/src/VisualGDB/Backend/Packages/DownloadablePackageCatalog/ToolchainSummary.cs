namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class ToolchainSummary : PackageSummary
	{
	}
}
