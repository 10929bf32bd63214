using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using GalleRio;
using FixedPackageFilter = VisualGDB.Interfaces.Plugins.FixedPackageFilter;

namespace VisualGDB.Backend.Packages
{
	// Inside the namespace, so that EFPSummary is the catalog's (not the installed one of BspManager)
	// and BSPSummary is not BSPEngine's.
	using VisualGDB.Backend.Packages.DownloadablePackageCatalog;

	/// <summary>
	/// What the package manager window shows and does: the packages of the package catalog
	/// (PackageCatalogProvider), each with the version installed here, narrowed by the fixed filter
	/// and, for toolchains, by the toolchain type the window was opened with; installs, updates and
	/// removes them through PackageInstaller. Runs without WPF.
	/// </summary>
	public class PackageListModel
	{
		/// <summary>
		/// A package of the catalog; Location is the folder it is installed in (null: not installed),
		/// Version the installed version (else the catalog's), UpdateVersion the catalog's newer one.
		/// </summary>
		public class CatalogPackageItem : PackageItem
		{
			public PackageSummary Summary;
		}

		readonly ToolchainType m_ToolchainType;
		FixedPackageFilter m_Filter;
		List<CatalogPackageItem> m_Items = new List<CatalogPackageItem>();

		/// <summary>
		/// The listed packages (FilteredItems), with the search text (Filter) and the selection.
		/// </summary>
		public PackageItemCollection Packages { get; } = new PackageItemCollection();

		public Array Filters => Enum.GetValues(typeof(FixedPackageFilter));

		public FixedPackageFilter FixedPackageFilter
		{
			get { return m_Filter; }
			set
			{
				m_Filter = value;
				ApplyFilter();
			}
		}

		public PackageListModel(FixedPackageFilter filter, ToolchainType toolchainType)
		{
			m_Filter = filter;
			m_ToolchainType = toolchainType;
		}

		/// <summary>
		/// Reads the catalog (with refresh, from its location again) and what is installed.
		/// </summary>
		public void Reload(bool refresh)
		{
			m_Items = PackageCatalogProvider.GetCatalog(refresh, PackageCatalogProvider.CatalogSource.Cached).Packages
				.Where(p => !p.IsOldVersion && GetItemType(p) != PackageItemType.Any)
				.Select(CreateItem).ToList();
			ApplyFilter();
		}

		static PackageItemType GetItemType(PackageSummary package)
		{
			if (package is BSPSummary)
				return PackageItemType.BSP;
			if (package is EDPSummary)
				return PackageItemType.DebugPackage;
			if (package is EFPSummary)
				return PackageItemType.FrameworkPackage;
			if (package is TFPSummary)
				return PackageItemType.TestPackage;
			if (package is ToolchainSummary)
				return PackageItemType.Toolchain;
			if (package is AuxiliaryToolPackageSummary)
				return PackageItemType.AuxiliaryToolPackage;
			return PackageItemType.Any;
		}

		static CatalogPackageItem CreateItem(PackageSummary package)
		{
			var existing = package.ExistingInstallation = FindInstallation(package);
			return new CatalogPackageItem
			{
				Summary = package,
				Title = package.PackageDescription ?? package.PackageID,
				Details = package.PackageID ?? "",
				Version = existing?.ExistingVersion ?? package.PackageVersion ?? "",
				UpdateVersion = existing != null && VersionComparer.Compare(package.PackageVersion, existing.ExistingVersion, false) > 0 ? package.PackageVersion : null,
				Location = existing?.Directory,
				ItemType = GetItemType(package),
				UniqueID = package.PackageID,
			};
		}

		/// <summary>
		/// Where the package is installed: the BSPs, debug and framework packages and toolchains
		/// that AppHost.FrameworkCatalog found, the installed test frameworks and auxiliary tools.
		/// </summary>
		static ExistingInstallationInfo FindInstallation(PackageSummary package)
		{
			string id = package.PackageID;
			var catalog = AppHost.FrameworkCatalog;
			if (package is BSPSummary)
			{
				var bsp = catalog.FindExtendedBsp(id, null);
				return bsp == null ? null : new ExistingInstallationInfo { Directory = bsp.Directory, ExistingVersion = bsp.Version, MultiVersionDirectory = bsp.MultiVersionContext?.Directory };
			}
			if (package is EDPSummary)
			{
				var edp = catalog.EnumerateDebugPackages().FirstOrDefault(e => e.Package?.PackageID == id);
				return edp == null ? null : new ExistingInstallationInfo { Directory = edp.Directory, ExistingVersion = edp.Package.PackageVersion };
			}
			if (package is EFPSummary)
			{
				var efp = catalog.EmbeddedFrameworkPackages.FirstOrDefault(e => e.PackageID == id);
				return efp == null ? null : new ExistingInstallationInfo { Directory = Path.Combine(catalog.Directories.EFPBase, efp.DirectoryName ?? id), ExistingVersion = efp.PackageVersion };
			}
			if (package is TFPSummary)
			{
				var tfp = AppHost.InstalledTestFrameworks().FirstOrDefault(e => e.Key.ID == id);
				return tfp.Key == null ? null : new ExistingInstallationInfo { Directory = tfp.Value, ExistingVersion = tfp.Key.Version };
			}
			if (package is ToolchainSummary)
			{
				var toolchain = catalog.Toolchains.AllToolchains.FirstOrDefault(t => t.UniqueID == id);
				return toolchain == null ? null : new ExistingInstallationInfo { Directory = toolchain.Location, ExistingVersion = toolchain.Key.Version };
			}
			if (package is AuxiliaryToolPackageSummary auxiliary)
			{
				var tool = PackageInstaller.AuxiliaryPackages.PackagesByType.Values.SelectMany(p => p.GetInstalledPackages()).FirstOrDefault(kv => kv.Value.PackageID == id);
				return tool.Value == null ? null : new ExistingInstallationInfo { Directory = tool.Key, ExistingVersion = tool.Value.PackageVersion, IsSideBySideTool = PackageInstaller.IsSideBySideToolPackage(auxiliary) };
			}
			return null;
		}

		bool MatchesFilter(CatalogPackageItem item)
		{
			if (item.Summary is ToolchainSummary toolchain && m_ToolchainType != ToolchainType.Unknown && toolchain.Type != m_ToolchainType)
				return false;
			switch (m_Filter)
			{
				case FixedPackageFilter.None:
					return true;
				case FixedPackageFilter.Updates:
					return item.UpdateVersion != null;
				case FixedPackageFilter.Toolchains:
					return item.ItemType == PackageItemType.Toolchain;
				case FixedPackageFilter.BSPs:
					return item.ItemType == PackageItemType.BSP;
				case FixedPackageFilter.EDPs:
					return item.ItemType == PackageItemType.DebugPackage;
				case FixedPackageFilter.EFPs:
					return item.ItemType == PackageItemType.FrameworkPackage;
				case FixedPackageFilter.TFPs:
					return item.ItemType == PackageItemType.TestPackage;
				case FixedPackageFilter.ArduinoLibraries:
					return item.ItemType == PackageItemType.ArduinoLibrary;
				case FixedPackageFilter.ArduinoPlatforms:
					return item.ItemType == PackageItemType.ArduinoPlatform;
			}
			return true;
		}

		void ApplyFilter()
		{
			Packages.Clear();
			Packages.AddRange(m_Items.Where(MatchesFilter));
		}

		/// <summary>
		/// Downloads the package from the catalog's URLs and installs it where its kind is found
		/// (a toolchain goes through its own installer window, ToolchainInstallationControl).
		/// </summary>
		public void Install(CatalogPackageItem item)
		{
			PackageInstaller.InstallPackages(new List<PackageInstaller.PackageInstallJob> { item.Summary.ToInstallationJob() });
			Rescan();
		}

		/// <summary>
		/// Replaces the installed version with the catalog's.
		/// </summary>
		public void Update(CatalogPackageItem item)
		{
			PackageInstaller.UpdateInstalledTools(new[] { item.Summary });
			Rescan();
		}

		/// <summary>
		/// Installs a package file (.vgdbxbsp, .vgdbxedp, .vgdbxefp) of the given kind.
		/// </summary>
		internal void InstallFromFile(string path, PackageInstaller.PackageKind kind)
		{
			PackageInstaller.InstallPackageWithProgress(path, kind);
			Rescan();
		}

		/// <summary>
		/// Toolchains are not removed here: one found on the PATH lives in a folder of the system.
		/// </summary>
		public bool CanRemove(CatalogPackageItem item) => item?.Location != null && !(item.Summary is ToolchainSummary);

		/// <summary>
		/// Deletes the folder of the installed package.
		/// </summary>
		public void Remove(CatalogPackageItem item)
		{
			var summary = new TrackablePackageActionSummary(item.Summary, null);
			PackageActionLogger.LogRemoval(summary, item.Location, PackageInstallationPhase.Starting);
			PackageInstaller.CleanupPackageFolder(item.Location);
			PackageActionLogger.LogRemoval(summary, item.Location, PackageInstallationPhase.Completed);
			Rescan();
		}

		/// <summary>
		/// After a change, the installed packages are scanned again (for everything that lists them).
		/// </summary>
		public void Rescan()
		{
			AppHost.Reset2();
			Reload(false);
		}
	}
}
