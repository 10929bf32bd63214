namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	public class ToolchainSummary : PackageSummary
	{
		/// <summary>
		/// The versions of the toolchain's compiler and debugger, as the catalog lists them.
		/// </summary>
		public string GCCVersion;
		public string GDBVersion;
		/// <summary>
		/// The GNU target of the toolchain (such as arm-none-eabi).
		/// </summary>
		public string Target;
		/// <summary>
		/// The kind of target the toolchain builds for (the package manager opened for one toolchain
		/// type lists the toolchains of that type).
		/// </summary>
		public BSPEngine.ToolchainType Type;
		/// <summary>
		/// The folder name under which the toolchain is installed by default; null for the target.
		/// </summary>
		public string SuggestedDirectoryName;
		/// <summary>
		/// The page with the licence of the toolchain's package, shown before it is installed.
		/// </summary>
		public string PackageLicenseURL;
	}
}
