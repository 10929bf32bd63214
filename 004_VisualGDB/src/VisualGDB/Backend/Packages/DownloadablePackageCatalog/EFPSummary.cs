namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class EFPSummary : PackageSummary
	{
		/// <summary>
		/// The frameworks that the package offers.
		/// </summary>
		public BSPEngine.EmbeddedFramework[] Frameworks;

		/// <summary>
		/// Under the framework package folder, in InstallSubdirectory (else a folder named by the ID).
		/// </summary>
		internal override string DefaultInstallDirectory => System.IO.Path.Combine(AppHost.FrameworkCatalog.Directories.EFPBase, InstallSubdirectory ?? PackageID);
	}
}
