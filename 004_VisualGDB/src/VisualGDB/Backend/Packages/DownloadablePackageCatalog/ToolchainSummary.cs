namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class ToolchainSummary : PackageSummary
	{
		/// <summary>
		/// The versions of the toolchain's compiler and debugger, as the catalog lists them.
		/// </summary>
		public string GCCVersion;
		public string GDBVersion;
	}
}
