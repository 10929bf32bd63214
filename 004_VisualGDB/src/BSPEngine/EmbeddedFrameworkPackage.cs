namespace BSPEngine
{
	/// <summary>
	/// An embedded framework package (EFP.xml): frameworks that projects of several BSPs can use.
	/// </summary>
	public class EmbeddedFrameworkPackage
	{
		public string PackageID;
		public string PackageDescription;
		public string PackageVersion;
		/// <summary>
		/// The name of the package's folder under the EFP base directory.
		/// </summary>
		public string DirectoryName;
		/// <summary>
		/// A regular expression over the GNU targets of the toolchains the package serves; null for
		/// every toolchain.
		/// </summary>
		public string GNUTargetFilter;
		public EmbeddedFramework[] Frameworks;
		public FileCondition[] FileConditions;
	}
}
