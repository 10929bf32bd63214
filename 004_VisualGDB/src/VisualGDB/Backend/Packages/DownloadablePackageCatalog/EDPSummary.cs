namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class EDPSummary : PackageSummary
	{
		/// <summary>
		/// The debug methods that the package offers.
		/// </summary>
		public BSPEngine.DebugMethodSummary[] Methods;

		internal override string DefaultInstallDirectory => System.IO.Path.Combine(AppHost.FrameworkCatalog.SdkBaseDirectory, "EmbeddedDebugPackages", PackageID);
	}
}
