/*
 * Exercises package installation and the package catalog against a private data folder. Most tests
 * point XDG_DATA_HOME at a new temporary directory before AppHost.DataDirectory is used, and
 * install a console action runner that writes into a sink which discards everything. Both are
 * process-wide, so they are restored in finally, and the class shares the Environment collection.
 * Packages are written to disk with XmlTools.SaveObject and zipped with ZipFile when an archive is
 * needed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.Packages.DownloadablePackageCatalog;
using Xunit;
using BSPSummary = VisualGDB.Backend.Packages.DownloadablePackageCatalog.BSPSummary;

/// <summary>
/// PackageInstaller: installing a package file given on the command line (.vgdbxbsp) and the
/// package catalog that the tool installs come from.
/// </summary>
/// <summary>
/// Tests that change an environment variable of the test process (the data folder, PATH, the
/// proxy; with the process-wide action runner): they run one at a time, after all other tests,
/// so that no test beside them sees the changed value.
/// </summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection
{
}

[Collection("Environment")]
public class PackageInstallerTests
{
	/// <summary>
	/// Discards every line the runner writes, so installs print nothing.
	/// </summary>
	class Sink : ILineSink
	{
		public void WriteMessage(string line) { }
		public void OnFinished() { }
	}

	/// <summary>
	/// Each call makes a new, uniquely named folder under the system temp path.
	/// </summary>
	static string NewTempDirectory()
	{
		string dir = Path.Combine(Path.GetTempPath(), "pkgtest-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void BspArchiveIsInstalledWhereBspManagerFindsIt()
	{
		string dataHome = NewTempDirectory();
		string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var previousRunner = AppHost.ActionRunner;
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new Sink(), new VisualGDBSettings());
		try
		{
			// The data folder under the new XDG_DATA_HOME does not exist yet, so it is created
			// before the installer writes into it.
			Directory.CreateDirectory(AppHost.DataDirectory);
			string source = NewTempDirectory();
			XmlTools.SaveObject(new BoardSupportPackage { PackageID = "com.test.bsp", PackageVersion = "1.2", PackageDescription = "Test BSP", GNUTargetID = "arm-eabi" }, Path.Combine(source, "BSP.xml"));
			string archive = Path.Combine(NewTempDirectory(), "test.vgdbxbsp");
			ZipFile.CreateFromDirectory(source, archive);

			PackageInstaller.InstallPackageFromTemp(archive, PackageInstaller.PackageKind.Bsp);

			// A new BspManager scans the disk again, so finding com.test.bsp 1.2 shows the files
			// landed where it searches. The path check narrows that to the EmbeddedBSPs folder of
			// the data directory.
			var bsp = new BspManager(false).FindExtendedBsp("com.test.bsp", "1.2");
			Assert.NotNull(bsp);
			Assert.True(File.Exists(Path.Combine(bsp.Directory, "BSP.xml")));
			Assert.StartsWith(Path.Combine(AppHost.DataDirectory, BspManager.EmbeddedBSPs), bsp.Directory);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}

	[Fact]
	public void BspSharedWithTheTeamMovesIntoItsVersionFolder()
	{
		string dataHome = NewTempDirectory();
		string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var previousRunner = AppHost.ActionRunner;
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new Sink(), new VisualGDBSettings());
		try
		{
			// The BSP sits directly in arm-eabi/com.test.bsp with no version subfolder, so it
			// loads with a null MultiVersionContext.
			string directory = Path.Combine(AppHost.DataDirectory, BspManager.EmbeddedBSPs, "arm-eabi", "com.test.bsp");
			Directory.CreateDirectory(directory);
			XmlTools.SaveObject(new BoardSupportPackage { PackageID = "com.test.bsp", PackageVersion = "1.2", GNUTargetID = "arm-eabi" }, Path.Combine(directory, "BSP.xml"));
			var before = Assert.Single(new BspManager(false).FindAllLoadedBSPs());
			Assert.Null(before.MultiVersionContext);

			// After conversion the ID folder becomes the multi-version root and the files sit in a
			// subfolder named after PackageVersion, com.test.bsp/1.2. The shared package ID then
			// carries that version.
			SideBySideInstaller.ConvertLocalCopyToMultiVersion(before);

			var after = Assert.Single(new BspManager(false).FindAllLoadedBSPs());
			Assert.Equal(directory, after.MultiVersionContext.Directory);
			Assert.Equal(Path.Combine(directory, "1.2"), after.Directory);
			Assert.Equal(new VisualGDB.Backend.TeamSettings.SharedPackageID("com.test.bsp", "1.2"), VisualGDB.Backend.TeamSettings.TeamSettingsEngine.GetPackageIDFull(after));
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}

	[Fact]
	public void FileOfUnknownFormatIsRefusedAndItsFolderRemoved()
	{
		string file = Path.Combine(NewTempDirectory(), "broken.vgdbxbsp");
		File.WriteAllText(file, "not a package");
		string target = Path.Combine(NewTempDirectory(), "target");

		// The file's content matches no known package signature, so the install throws a plain
		// Exception and no target folder is left behind.
		var error = Assert.Throws<Exception>(() => PackageInstaller.InstallPackageFile(file, target, true));
		Assert.Equal("Unknown package file signature", error.Message);
		Assert.False(Directory.Exists(target));
	}

	[Fact]
	public void CatalogIsReadFromTheConfiguredFileAndEmptyWithoutOne()
	{
		string dataHome = NewTempDirectory();
		string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var previousRunner = AppHost.ActionRunner;
		var settings = new VisualGDBSettings();
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new Sink(), settings);
		try
		{
			// No catalog location is set yet, so the cached catalog comes back empty rather than
			// failing.
			Assert.Empty(PackageCatalogProvider.GetCatalog(true, PackageCatalogProvider.CatalogSource.Cached).Packages);

			string catalogFile = Path.Combine(NewTempDirectory(), "catalog.xml");
			XmlTools.SaveObject(new PackageList { Packages = new List<PackageSummary> { new AuxiliaryToolPackageSummary { PackageID = "cmake", PackageVersion = "3.28", URLs = new[] { "file:///cmake.zip" } } } }, catalogFile);
			// The runner holds this same settings object, so the next GetCatalog sees the new
			// location without a save.
			settings.Common.Other.PackageCatalogLocation = catalogFile;

			var package = Assert.IsType<AuxiliaryToolPackageSummary>(Assert.Single(PackageCatalogProvider.GetCatalog(false, PackageCatalogProvider.CatalogSource.Cached).Packages));
			Assert.Equal("cmake", package.PackageID);
			Assert.Equal("file:///cmake.zip", Assert.Single(package.ToInstallationJob("/x").Urls).URL);
		}
		finally
		{
			AppHost.ActionRunner = previousRunner;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}

	/// <summary>
	/// The catalog location (a file: URL) saved in the user's settings file by one start is read
	/// by the next one, and the package manager's list of that start shows the catalog.
	/// </summary>
	[Fact]
	public void SavedCatalogLocationReachesThePackageListOfTheNextStart()
	{
		string dataHome = NewTempDirectory();
		string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var previousRunner = AppHost.ActionRunner;
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		AppHost.Reset2();
		try
		{
			string catalogFile = Path.Combine(NewTempDirectory(), "catalog.xml");
			XmlTools.SaveObject(new PackageList { Packages = new List<PackageSummary> { new EDPSummary { PackageID = "com.test.edp", PackageVersion = "1.0" } } }, catalogFile);
			// These settings are saved to the settings file of this data folder and read back by
			// the host below. The location is stored as a file: URL, unlike the plain path the
			// other tests use.
			var saved = new VisualGDBSettings(true);
			saved.Common.Other.PackageCatalogLocation = new Uri(catalogFile).AbsoluteUri;
			saved.Save();

			// /pkgmgr's host reads the settings file and is the action runner while the window is open.
			using (new GuiServiceHost())
			{
				var model = new PackageListModel(VisualGDB.Interfaces.Plugins.FixedPackageFilter.None, ToolchainType.Unknown);
				model.Reload(false);
				Assert.Equal("com.test.edp", Assert.Single(model.Packages.FilteredItems).UniqueID);
			}
		}
		finally
		{
			AppHost.Reset2();
			AppHost.ActionRunner = previousRunner;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}

	[Fact]
	public void PackageManagerListsTheCatalogAndInstallsFromLocalArchives()
	{
		string dataHome = NewTempDirectory();
		string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
		var previousRunner = AppHost.ActionRunner;
		var settings = new VisualGDBSettings();
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		AppHost.ActionRunner = new AppHost.ConsoleActionRunner(new Sink(), settings);
		AppHost.Reset2();
		try
		{
			// com.test.a is already on disk in the single-version layout. com.test.b exists only
			// as an archive whose file: URL is listed in the catalog.
			string installed = Path.Combine(AppHost.DataDirectory, BspManager.EmbeddedBSPs, "arm-eabi", "com.test.a");
			Directory.CreateDirectory(installed);
			XmlTools.SaveObject(new BoardSupportPackage { PackageID = "com.test.a", PackageVersion = "1.0", GNUTargetID = "arm-eabi" }, Path.Combine(installed, "BSP.xml"));
			string source = NewTempDirectory();
			XmlTools.SaveObject(new BoardSupportPackage { PackageID = "com.test.b", PackageVersion = "2.0", GNUTargetID = "arm-eabi" }, Path.Combine(source, "BSP.xml"));
			string archive = Path.Combine(NewTempDirectory(), "b.vgdbxbsp");
			ZipFile.CreateFromDirectory(source, archive);
			string catalogFile = Path.Combine(NewTempDirectory(), "catalog.xml");
			XmlTools.SaveObject(new PackageList { Packages = new List<PackageSummary>
			{
				new BSPSummary { PackageID = "com.test.a", PackageVersion = "1.0", InstallSubdirectory = "arm-eabi" },
				new BSPSummary { PackageID = "com.test.b", PackageVersion = "2.0", InstallSubdirectory = "arm-eabi", URLs = new[] { new Uri(archive).AbsoluteUri } },
				new EDPSummary { PackageID = "com.test.edp", PackageVersion = "1.0" },
			} }, catalogFile);
			settings.Common.Other.PackageCatalogLocation = catalogFile;

			var model = new PackageListModel(VisualGDB.Interfaces.Plugins.FixedPackageFilter.None, ToolchainType.Unknown);
			model.Reload(false);
			// All three catalog entries are listed, and only the one already installed on disk has
			// a Location.
			Assert.Equal(3, model.Packages.FilteredItems.Length);
			Assert.Equal(new[] { "com.test.a" }, model.Packages.FilteredItems.Where(p => p.Location != null).Select(p => p.UniqueID));
			// Changing FixedPackageFilter refilters FilteredItems at once, with no call to Reload.
			model.FixedPackageFilter = VisualGDB.Interfaces.Plugins.FixedPackageFilter.EDPs;
			Assert.Equal("com.test.edp", Assert.Single(model.Packages.FilteredItems).UniqueID);

			model.FixedPackageFilter = VisualGDB.Interfaces.Plugins.FixedPackageFilter.BSPs;
			// Install reads the archive from its file: URL and unpacks it into
			// arm-eabi/com.test.b, a path built from InstallSubdirectory and the package ID. The
			// listed item's Location then points there.
			model.Install((PackageListModel.CatalogPackageItem)model.Packages.FilteredItems.Single(p => p.UniqueID == "com.test.b"));
			Assert.Equal(Path.Combine(AppHost.DataDirectory, BspManager.EmbeddedBSPs, "arm-eabi", "com.test.b"), model.Packages.FilteredItems.Single(p => p.UniqueID == "com.test.b").Location);

			string missing = Path.Combine(dataHome, "missing.vgdbxbsp");
			// A path that does not exist is refused with a plain Exception whose message starts
			// with that path.
			var error = Assert.Throws<Exception>(() => model.InstallFromFile(missing, PackageInstaller.PackageKind.Bsp));
			Assert.Equal(missing + " does not exist!", error.Message);
		}
		finally
		{
			AppHost.Reset2();
			AppHost.ActionRunner = previousRunner;
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
		}
	}
}
