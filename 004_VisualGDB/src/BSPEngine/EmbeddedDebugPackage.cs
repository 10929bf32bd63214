namespace BSPEngine
{
	/// <summary>
	/// An embedded debug package (EDP.xml): debug methods, with regular expressions that say which
	/// BSPs and toolchains the package serves (null: any).
	/// </summary>
	public class EmbeddedDebugPackage
	{
		public string PackageID;
		public string PackageDescription;
		public string PackageVersion;
		public string GNUTargetFilter;
		public string NegativeTargetFilter;
		public string ToolchainIDFilter;
		public string BSPFilter;
		public string NegativeBSPFilter;
		public DebugMethod[] SupportedDebugMethods;

		public override string ToString() => PackageID;
	}
}
