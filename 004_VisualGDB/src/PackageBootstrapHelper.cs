using System.Reflection;

/// <summary>
/// Stand-in: the startup of the package catalog (the installed BSP/toolchain/tool packages and
/// the online list, over the BSP engine's assembly), which may upgrade the stored packages before
/// the package manager opens. The catalog is not in this build (PackageManagerWindow says so),
/// so there is nothing to read or upgrade, and PackageUpgradeHelper.UpgradeCanceledException is
/// never thrown here.
/// </summary>
public static class PackageBootstrapHelper
{
	public static void InitializePackage(Assembly engineAssembly)
	{
		Diagnostics2.Log.Info("Package engine: " + engineAssembly.GetName().Name + " " + engineAssembly.GetName().Version + " (no package catalog in this build)");
	}
}
