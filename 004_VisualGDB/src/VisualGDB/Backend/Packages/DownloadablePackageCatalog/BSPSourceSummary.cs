namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	/// <summary>
	/// A catalog entry for a BSP that is not downloaded but made from the vendor's SDK by an SDK
	/// importer (ISDKImporter.UniqueID = PackageID); ImporterName names the importer to the user.
	/// </summary>
	public class BSPSourceSummary : PackageSummary
	{
		public string ImporterName;
	}
}
