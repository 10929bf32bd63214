namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class EFPSummary : PackageSummary
	{
		/// <summary>
		/// The frameworks that the package offers.
		/// </summary>
		public BSPEngine.EmbeddedFramework[] Frameworks;
	}
}
