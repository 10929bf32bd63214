using System.Collections.Generic;

namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	/// <summary>
	/// The package catalog file: every package offered for download.
	/// </summary>
	public class PackageList
	{
		public List<PackageSummary> Packages = new List<PackageSummary>();
	}
}
