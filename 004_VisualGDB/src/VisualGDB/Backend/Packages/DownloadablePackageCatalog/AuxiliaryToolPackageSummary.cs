using System;
using System.IO;
using BSPEngine;
using BSPEngine.AdvancedPackages;

namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	/// <summary>
	/// An auxiliary tool (CMake, Python, ccache...) of the package catalog. Its PackageID is the
	/// name of a PackageInstaller.AuxiliaryPackageType.
	/// </summary>
	public class AuxiliaryToolPackageSummary : PackageSummary
	{
		public AuxiliaryToolPackageSummary()
		{
		}

		public AuxiliaryToolPackageSummary(AdvancedPackageSummary summary)
		{
			PackageID = summary.ID;
			PackageVersion = summary.Version;
			PackageDescription = summary.Name;
		}

		internal override string DefaultInstallDirectory => PackageInstaller.GetAuxiliaryInstallDirectory(PackageID, PackageVersion);

		public InstalledAuxiliaryPackageSummary ToInstalledSummary() => new InstalledAuxiliaryPackageSummary { PackageID = PackageID, PackageDescription = PackageDescription, PackageVersion = PackageVersion };

		/// <summary>
		/// Writes the package.xml that tells later which package and version the folder holds.
		/// </summary>
		public void CreateSummaryFile(string directory)
		{
			XmlTools.SaveObject(ToInstalledSummary(), Path.Combine(directory, "package.xml"), new Type[0]);
		}
	}
}
