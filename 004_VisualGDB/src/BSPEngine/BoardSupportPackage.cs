namespace BSPEngine
{
	/// <summary>
	/// A board support package as its description file gives it: the package's identity, its
	/// device families and the devices it supports.
	/// </summary>
	public class BoardSupportPackage
	{
		public string PackageID;
		public string PackageVersion;
		public string PackageDescription;
		/// <summary>
		/// The GNU target of the toolchain that builds for the package's devices, such as
		/// "arm-eabi".
		/// </summary>
		public string GNUTargetID;
		/// <summary>
		/// Projects made with a package version older than this one must be set up again.
		/// </summary>
		public string FirstCompatibleVersion;
		/// <summary>
		/// The name of the folder that a project's copy of the package's sources goes to.
		/// </summary>
		public string BSPSourceFolderName;
		/// <summary>
		/// The make file that was generated for the device of a package put together for one
		/// project; null for a package read from its folder.
		/// </summary>
		public string GeneratedMakFileName;
		/// <summary>
		/// The oldest BSP engine that can load the package.
		/// </summary>
		public string MinimumEngineVersion;
		public MCUFamily[] MCUFamilies;
		public MCU[] SupportedMCUs;
		public EmbeddedFramework[] Frameworks;
		/// <summary>
		/// The files of the package (and of its frameworks) that a project gets only on a condition.
		/// </summary>
		public FileCondition[] FileConditions;
		/// <summary>
		/// Folders of the package's sample projects, and of the samples that its tests build.
		/// </summary>
		public string[] Examples;
		public string[] TestExamples;
		/// <summary>
		/// The folder (relative to the BSP's) holding the device vendor's own samples.
		/// </summary>
		public string VendorSampleDirectoryPath;
		public ConditionalToolFlags[] ConditionalFlags;

		public override string ToString() => PackageID;
	}
}
