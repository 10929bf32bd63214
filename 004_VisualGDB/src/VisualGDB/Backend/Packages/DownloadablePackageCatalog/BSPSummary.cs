namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class BSPSummary : PackageSummary
	{
		/// <summary>
		/// The project subsystem that builds projects made with this package (the SDK packages of
		/// external build engines name it; plain BSPs leave it empty).
		/// </summary>
		public string BuildEngineID;

		internal override string DefaultInstallDirectory => AppHost.FrameworkCatalog.GetDownloadPath(this);
	}
}
