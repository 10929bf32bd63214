namespace VisualGDB.Backend.Packages
{
	/// <summary>
	/// The package.xml that an installed auxiliary tool keeps in its folder: which package and
	/// version it is.
	/// </summary>
	public class InstalledAuxiliaryPackageSummary
	{
		public string PackageID;
		public string PackageDescription;
		public string PackageVersion;

		public override string ToString() => PackageID + " " + PackageVersion;
	}
}
