using System.Xml.Serialization;
using BSPEngine;

namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	/// <summary>
	/// One package of the package catalog. The subclasses name the kind of package.
	/// </summary>
	[XmlInclude(typeof(BSPSummary))]
	[XmlInclude(typeof(BSPSourceSummary))]
	[XmlInclude(typeof(EDPSummary))]
	[XmlInclude(typeof(EFPSummary))]
	[XmlInclude(typeof(TFPSummary))]
	[XmlInclude(typeof(ToolchainSummary))]
	[XmlInclude(typeof(AuxiliaryToolPackageSummary))]
	[XmlInclude(typeof(ProductUpdateSummary))]
	public abstract class PackageSummary : DownloadablePackage
	{
		/// <summary>
		/// A newer version of the same package is in the catalog.
		/// </summary>
		public bool IsOldVersion;

		/// <summary>
		/// Versions install next to each other, so an update leaves the previous one in place.
		/// </summary>
		public bool IsSideBySideInstallation;

		/// <summary>
		/// Where the package is installed already (set when the catalog is checked for updates).
		/// </summary>
		[XmlIgnore]
		public ExistingInstallationInfo ExistingInstallation;

		/// <summary>
		/// Where the package goes when its installation names no folder: where the installed
		/// packages of its kind are found; null for a kind that has no such place.
		/// </summary>
		internal virtual string DefaultInstallDirectory => null;

		internal PackageInstaller.PackageInstallJob ToInstallationJob(string targetDirectory = null, bool replace = false)
		{
			return new PackageInstaller.PackageInstallJob(this)
			{
				Urls = BuildURLList(),
				Description = PackageDescription,
				TargetDirectory = targetDirectory ?? DefaultInstallDirectory,
				Replace = replace,
				Hash = PackageHash,
				Size = PackageSize,
				PackageId = PackageID,
			};
		}
	}

	public class ExistingInstallationInfo
	{
		public string Directory;
		public string ExistingVersion;

		/// <summary>
		/// The folder holding one subfolder per installed version (side-by-side tools).
		/// </summary>
		public string MultiVersionDirectory;
		public bool IsSideBySideTool;
	}
}
