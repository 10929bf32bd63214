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

		public override string ToString() => PackageVersion == null ? PackageID : PackageID + " " + PackageVersion;
	}
}
