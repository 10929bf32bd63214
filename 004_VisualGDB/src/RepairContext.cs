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
