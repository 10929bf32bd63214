using System.Reflection;

/// <summary>
/// The start of the package catalog before the package manager opens: the installed BSPs, debug
/// and framework packages and toolchains are loaded (AppHost.FrameworkCatalog, which also writes
/// the files that MSBuild and CMake find them by). No upgrade of the stored packages is in this
/// build, so PackageUpgradeHelper.UpgradeCanceledException is not thrown here.
/// </summary>
public static class PackageBootstrapHelper
{
	public static void InitializePackage(Assembly engineAssembly)
	{
		Diagnostics2.Log.Info("Package engine: " + engineAssembly.GetName().Name + " " + engineAssembly.GetName().Version);
		Diagnostics2.Log.Info("Installed packages: " + AppHost.FrameworkCatalog.SdkBaseDirectory);
	}
}
