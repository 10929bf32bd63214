namespace VisualGDB.Backend.Packages
{
	/// <summary>
	/// Names the package an installation or removal in the package log is about.
	/// </summary>
	public class TrackablePackageActionSummary
	{
		public string PackageType;
		public string PackageID;
		public string PackageVersion;

		public TrackablePackageActionSummary()
		{
		}

		/// <summary>
		/// Names a catalog package; packageID, where given, replaces the catalog's ID.
		/// </summary>
		public TrackablePackageActionSummary(DownloadablePackageCatalog.PackageSummary summary, string packageID)
		{
			PackageType = summary?.GetType().Name;
			PackageID = packageID ?? summary?.PackageID;
			PackageVersion = summary?.PackageVersion;
		}

		public override string ToString() => PackageVersion == null ? PackageID : PackageID + " " + PackageVersion;
	}
}
