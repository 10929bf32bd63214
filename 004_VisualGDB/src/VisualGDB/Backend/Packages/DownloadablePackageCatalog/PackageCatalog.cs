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
	}
}
