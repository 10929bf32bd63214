using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.Backend.Packages.DownloadablePackageCatalog
{
	/// <summary>
	/// The packages that the package catalog offers, looked up by kind.
	/// </summary>
	internal class PackageCatalog
	{
		/// <summary>
		/// The packages of the kind that pass the filter; with refresh, the catalog is fetched
		/// again from its location first.
		/// </summary>
		public IEnumerable<T> FindPackages<T>(Func<T, bool> filter, bool refresh) where T : PackageSummary
		{
			var packages = PackageCatalogProvider.GetCatalog(refresh, PackageCatalogProvider.CatalogSource.Cached).Packages;
			return packages.OfType<T>().Where(p => filter == null || filter(p)).ToArray();
		}

		/// <summary>
		/// The first package of the kind that passes the filter; null when none does.
		/// </summary>
		public T FindMatching<T>(Func<T, bool> filter, bool refresh) where T : PackageSummary
		{
			return FindPackages(filter, refresh).FirstOrDefault();
		}

		/// <summary>
		/// The current (not old) version of the package with the ID; null when the catalog has none.
		/// </summary>
		public T Find<T>(string packageID) where T : PackageSummary
		{
			return FindMatching<T>(p => p.PackageID == packageID && !p.IsOldVersion, false);
		}

		/// <summary>
		/// The package with the ID in the given version; with no version, the current one.
		/// </summary>
		public T FindVersion<T>(string packageID, string version) where T : PackageSummary
		{
			if (string.IsNullOrEmpty(version))
				return Find<T>(packageID);
			return FindMatching<T>(p => p.PackageID == packageID && p.PackageVersion == version, false);
		}
	}
}
