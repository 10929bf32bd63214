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
	}
}
