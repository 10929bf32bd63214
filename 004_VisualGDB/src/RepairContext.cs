using System.Linq;
/// <summary>
/// What the host of the project-load checks passes to a repair: the project, and the results the
/// repair reports (combined over all of its SetResult calls).
/// </summary>
internal class RepairContext : IDataContextBase
{
	public PathSegments Project { get; set; }

	/// <summary>
	/// The project as the IDE holds it (its project file and configurations).
	/// </summary>
	public BuildTarget3 Source { get; set; }

	public PromptResult Result { get; private set; }

	/// <summary>
	/// The Arduino platforms and libraries that repairs queued for installing.
	/// </summary>
	public readonly System.Collections.Generic.List<VisualGDB.UI.ArduinoInstallableList.InstallableItem> ObjectsToInstall = new System.Collections.Generic.List<VisualGDB.UI.ArduinoInstallableList.InstallableItem>();

	public void AddObjectToInstall(VisualGDB.UI.ArduinoInstallableList.InstallableItem item)
	{
		ObjectsToInstall.Add(item);
	}

	/// <summary>
	/// Installs what the repairs queued and empties the queue: a board platform's downloads (the
	/// tools it needs first), a library's archive under its name (spaces as '_') in the first library
	/// directory of the Arduino settings. Each archive holds one top folder, which is stripped.
	/// </summary>
	public void InstallQueuedObjects()
	{
		var items = ObjectsToInstall.ToArray();
		ObjectsToInstall.Clear();
		foreach (var item in items)
		{
			if (item is VisualGDB.Backend.IUP.ICheckedPackage package)
			{
				foreach (var download in package.GetPackageActions())
					PackageInstaller.InstallPackage(download.Summary, BSPEngine.URLWithParameters.FromSingleURL(download.DownloadURL), 0L, null, 1, download.InstallationPath, true, PackageInstaller.ExtractionMode.SelfExtracting, 1);
			}
			else if (item is VisualGDB.Backend.Arduino.ArduinoLibraryDatabase.KnownLibrary library)
			{
				string directory = VisualGDB.Backend.Arduino.ArduinoEnvironment.LoadSettings().LibraryDirectories?.FirstOrDefault(d => !string.IsNullOrEmpty(d));
				if (directory == null)
					throw new System.Exception("No Arduino library directory is specified in Arduino settings.");
				directory = Project?.BuildEnv.ExpandVariables(directory) ?? directory;
				var summary = new VisualGDB.Backend.Packages.TrackablePackageActionSummary { PackageType = "ArduinoLibrary", PackageID = library.Entry.name, PackageVersion = library.Entry.version };
				PackageInstaller.InstallPackage(summary, BSPEngine.URLWithParameters.FromSingleURL(library.Entry.url), library.Entry.size, null, 1, System.IO.Path.Combine(directory, library.Entry.name.Replace(' ', '_')), true, PackageInstaller.ExtractionMode.SelfExtracting, 1);
			}
		}
	}

	public void SetResult(PromptResult result)
	{
		Result |= result;
	}

	/// <summary>
	/// Downloads and installs a package that the project references (a BSP, debug method, framework
	/// or test framework), then has the catalog read again so that the project finds it.
	/// </summary>
	public void InstallPackage(VisualGDB.Backend.Packages.DownloadablePackageCatalog.PackageSummary package)
	{
		PackageInstaller.InstallPackages(new System.Collections.Generic.List<PackageInstaller.PackageInstallJob> { package.ToInstallationJob(null) }, false);
		AppHost.Reset2();
	}
}
