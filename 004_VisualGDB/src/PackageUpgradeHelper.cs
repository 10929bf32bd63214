using System;

/// <summary>
/// Upgrades of the installed packages that the package catalog runs at its startup.
/// </summary>
public static class PackageUpgradeHelper
{
	/// <summary>
	/// The user cancelled an upgrade of the installed packages; the command that started it ends
	/// without an error.
	/// </summary>
	public class UpgradeCanceledException : Exception
	{
		public UpgradeCanceledException()
			: base("The package upgrade was canceled")
		{
		}
	}
}
